// Stand-in for the Unity engine's rendering and physics parts (UnityEngine core, physics modules).
// Nothing is drawn: lights, renderers and materials keep their values; physics answers rays and
// capsules against box colliders.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        static Camera mainCamera;
        /// <summary>
        /// A plain settable field, null until it is assigned; Unity's main has no setter and
        /// returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main
        {
            get => mainCamera;
            set => mainCamera = value;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// A box at the transform's position, sized by its lossy scale with rotation ignored, as if
        /// every mesh were a unit cube; Unity's bounds come from the actual mesh.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        static readonly string[] builtIn = { "Standard", "Legacy Shaders/Diffuse", "Legacy Shaders/Specular" };
        public static Shader Find(string name) => builtIn.Contains(name) ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader { get; private set; }
        public Material(Shader shader) { this.shader = shader; foreach (var p in Properties) values[p] = null; }
        public Material(Material source) { shader = source.shader; foreach (var kv in source.values) values[kv.Key] = kv.Value; }
        static readonly string[] Properties = { "_Color", "_MainTex", "_Metallic", "_Glossiness" };
        /// <summary>
        /// Any name that has ever been set counts as a property afterwards; in Unity, properties
        /// come from the shader alone.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name);
        public void SetColor(string name, Color c) => values[name] = c;
        public void SetFloat(string name, float f) => values[name] = f;
        public void SetTexture(string name, Texture t) => values[name] = t;
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;
        readonly int w, h;
        public Texture2D(int width, int height) { w = width; h = height; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) => pixels[y * w + x] = c;
        public void Apply() { }
        /// <summary>The texture's mean colour (a 1x1 texture: its one pixel).</summary>
        internal Color Tint => new Color(pixels.Average(p => p.r), pixels.Average(p => p.g), pixels.Average(p => p.b), pixels.Average(p => p.a));

        /// <summary>A black PNG of the given size: the renderer is not rebuilt, so captures are blank.</summary>
        internal static byte[] BlankPng(int width, int height)
        {
            var raw = new byte[height * (width * 3 + 1)];
            var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var head = new byte[13];
            BigEndian(head, 0, width); BigEndian(head, 4, height);
            head[8] = 8; head[9] = 2;
            Chunk(ms, "IHDR", head);
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw);
            Chunk(ms, "IDAT", packed.ToArray());
            Chunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }

        static void BigEndian(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; BigEndian(len, 0, data.Length); s.Write(len);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(body);
            uint crc = 0xffffffff;
            foreach (var b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1;
            }
            var c = new byte[4]; BigEndian(c, 0, (int)~crc); s.Write(c);
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        internal Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // Distance along the ray to this box, turned and scaled with its transform, or -1.
        internal float Hit(Vector3 from, Vector3 dir, float max)
        {
            var inv = Quaternion.Inverse(transform.rotation);
            var s = transform.lossyScale;
            var o = inv * (from - transform.position);
            var d = inv * dir;
            var half = Vector3.Scale(size, s) / 2f;
            var c = Vector3.Scale(center, s);
            float near = 0f, far = max;
            float[] oo = { o.x - c.x, o.y - c.y, o.z - c.z }, dd = { d.x, d.y, d.z }, hh = { half.x, half.y, half.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-8f) { if (Math.Abs(oo[i]) > hh[i]) return -1f; continue; }
                float t1 = (-hh[i] - oo[i]) / dd[i], t2 = (hh[i] - oo[i]) / dd[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                near = Math.Max(near, t1); far = Math.Min(far, t2);
                if (near > far) return -1f;
            }
            return near;
        }
    }

    public class Rigidbody : Component
    {
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 angularVelocity { get; set; }
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static class LayerMask
    {
        /// <summary>
        /// Any non-empty list gives 1, and Physics ignores layer masks anyway; Unity sets one bit
        /// for each named layer.
        /// </summary>
        public static int GetMask(params string[] names) => names.Length == 0 ? 0 : 1;
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();

        static IEnumerable<BoxCollider> Solid() => colliders.OfType<BoxCollider>()
            .Where(c => c != null && c.enabled && c.gameObject.activeInHierarchy).ToList();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction query)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Solid())
            {
                var t = c.Hit(origin, dir, maxDistance);
                // Only enabled box colliders are tested, and triggers and the query option are not
                // told apart; a box containing the origin is hit at distance 0, where Unity's
                // raycasts skip colliders that the ray starts inside.
                if (t >= 0f) hits.Add(new RaycastHit { collider = c, distance = t, point = origin + dir * t });
            }
            return hits.ToArray();
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction query)
        {
            // Sampled along the capsule's axis and around it.
            for (int i = 0; i <= 4; i++)
            {
                var p = start + (end - start) * (i / 4f);
                foreach (var c in Solid())
                    foreach (var d in new[] { Vector3.right, Vector3.forward, Vector3.up })
                        if (c.Hit(p - d * radius, d, radius * 2f) >= 0f) return true;
            }
            return false;
        }
    }
}
