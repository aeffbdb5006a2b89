/*
 * Builds, animates and removes a single set of iron bars across a jail doorway, made from
 * primitives under one root object. Show first tears down any existing set, builds the bars raised
 * by their full height, and lowers them over half a second; when solid, an invisible box collider
 * is enabled only after they land. Hide clears the shared state at once, disables that collider,
 * and raises the bars before destroying them unless asked to act immediately. Move drives both
 * animations on the runner, Piece builds each visible part, and Metal supplies one cached dark
 * metal material.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Photon.Pun;

namespace BradeVan
{
    /// <summary>
    /// Hapis sınırını demir parmaklıkla gösterir: kapı girişini kapatan paneller yukarı kalkarak
    /// açılır ya da inerek kapanır.
    /// </summary>
    internal static class JailBars
    {
        /// <summary>
        /// Root of the current bars; it is non-null exactly while a set is shown, which is what Up
        /// reports.
        /// </summary>
        static GameObject root;
        /// <summary>
        /// The lowering coroutine started by Show, kept so Hide can stop it before its collider
        /// callback runs.
        /// </summary>
        static Coroutine anim;
        static Material metal;
        /// <summary>
        /// Height of the most recent set, kept after Show so Hide knows how far to raise the bars.
        /// </summary>
        static float height = BradeVan.Core.JailLayout.DefaultHeight;

        public static bool Up => root != null;
        public static bool Solid { get; private set; }

        /// <param name="solid">false: geçilir; true: geçilmez</param>
        public static void Show(Vector3 floorCenter, Vector3 towardDoor, float width, float barHeight, bool solid)
        {
            // Only one set exists at a time; the previous one is destroyed at once, without its
            // raise animation.
            Hide(true);
            var runner = Runner.Instance;
            if (runner == null) return;
            Solid = solid;
            try
            {
                // Bars are never shorter than 1.2 units; a barHeight of 0.5 builds them 1.2 tall.
                height = Mathf.Max(1.2f, barHeight);
                var side = Vector3.ProjectOnPlane(towardDoor, Vector3.up);
                // A door direction that is vertical or zero has no horizontal part, so world
                // forward is used instead.
                if (side.sqrMagnitude < 0.0001f) side = Vector3.forward;
                side.Normalize();
                root = new GameObject("PeltelixHapisParmaklik");
                // The root faces the door direction, so the bars spread along its local X axis
                // across the opening.
                root.transform.SetPositionAndRotation(floorCenter, Quaternion.LookRotation(side, Vector3.up));
                var bars = new GameObject("Demirler").transform;
                bars.SetParent(root.transform, false);
                var iron = Metal();
                // Unity's cylinder primitive is 2 units tall, so a Y scale of height/2 centred at
                // height/2 spans from the floor to the top.
                foreach (var x in BradeVan.Core.JailLayout.BarOffsets(width))
                    Piece(PrimitiveType.Cylinder, bars, new Vector3(x, height / 2f, 0f), new Vector3(BradeVan.Core.JailLayout.BarThickness, height / 2f, BradeVan.Core.JailLayout.BarThickness), iron);

                // yatay çubuklar: üstte, altta ve ortada
                Piece(PrimitiveType.Cube, bars, new Vector3(0f, height - 0.05f, 0f), new Vector3(width, 0.1f, 0.12f), iron);
                // This rail is 0.12 thick and centred at 0.06, so its bottom rests on the floor,
                // just as the top rail (0.1 thick at height-0.05) ends at the top.
                Piece(PrimitiveType.Cube, bars, new Vector3(0f, 0.06f, 0f), new Vector3(width, 0.12f, 0.12f), iron);
                Piece(PrimitiveType.Cube, bars, new Vector3(0f, height * 0.5f, 0f), new Vector3(width, 0.05f, 0.07f), iron);

                if (solid)
                {
                    var wall = new GameObject("Duvar");
                    wall.transform.SetParent(root.transform, false);
                    var box = wall.AddComponent<BoxCollider>();
                    box.center = new Vector3(0f, height / 2f, 0f);
                    box.size = new Vector3(width, height, 0.25f);
                    // The wall starts disabled, so players are not blocked by empty air while the
                    // bars are still above the doorway.
                    box.enabled = false;
                }

                // The bars start raised by their full height and descend to 0, which reads as the
                // gate closing.
                bars.localPosition = new Vector3(0f, height, 0f);
                anim = runner.StartCoroutine(Move(bars, height, 0f, () =>
                {
                    // The collider is looked up from root when the descent ends; Hide stops this
                    // coroutine, so a hidden set is never made solid.
                    var wall = (root != null) ? root.GetComponentInChildren<BoxCollider>() : null;
                    if (wall != null) wall.enabled = true;
                }));
                Plugin.Log.LogInfo("Hapis parmaklığı: " + floorCenter + ", genişlik " + width.ToString("0.0") + " m, yükseklik " + height.ToString("0.0") + " m" + (solid ? ", geçilmez" : ""));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Hapis parmaklığı kurulamadı: " + e.Message); Hide(true); }
        }

        public static void Hide(bool now = false)
        {
            if (root == null) return;
            var runner = Runner.Instance;
            if (anim != null && runner != null) { try { runner.StopCoroutine(anim); } catch { } }
            anim = null;
            var old = root;
            // Root and Solid are cleared before any animation, so Up and Solid report the new
            // state at once.
            root = null;
            Solid = false;
            var wall = old.GetComponentInChildren<BoxCollider>();
            // Disabling the wall first frees the doorway immediately, while the bars are still
            // rising.
            if (wall != null) wall.enabled = false;
            var bars = old.transform.Find("Demirler");
            if (now || runner == null || bars == null)
            {
                UnityEngine.Object.Destroy(old);
                return;
            }
            // This raise coroutine is not stored in anim, so a later Show does not stop it, and it
            // still destroys the old root.
            runner.StartCoroutine(Move(bars, bars.localPosition.y, height, () => UnityEngine.Object.Destroy(old)));
        }

        static IEnumerator Move(Transform t, float from, float to, Action done)
        {
            const float seconds = 0.5f;
            // Progress advances by unscaled time, so the 0.5 second motion keeps its pace when the
            // game's time scale changes; the loop ends early if the transform is destroyed.
            for (var k = 0f; k < 1f && t != null; k += Time.unscaledDeltaTime / seconds)
            {
                // Quadratic ease-out: at k = 0.5 the bars have already covered 0.75 of the
                // distance.
                var e = 1f - (1f - k) * (1f - k);
                t.localPosition = new Vector3(0f, Mathf.Lerp(from, to, e), 0f);
                yield return null;
            }
            // Snaps to the end value, because the last loop step stops short of k = 1.
            if (t != null) t.localPosition = new Vector3(0f, to, 0f);
            try { done?.Invoke(); } catch { }
        }

        static void Piece(PrimitiveType kind, Transform parent, Vector3 at, Vector3 size, Material m)
        {
            var g = GameObject.CreatePrimitive(kind);
            var c = g.GetComponent<Collider>();
            // The primitive's own collider is removed so the pieces are only visual; any blocking
            // comes from the separate box.
            if (c != null) UnityEngine.Object.Destroy(c);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            g.transform.localScale = size;
            var mr = g.GetComponent<MeshRenderer>();
            if (mr != null && m != null) mr.sharedMaterial = m;
        }

        static Material Metal()
        {
            // The material is built once and reused by every piece and every later Show.
            if (metal != null) return metal;
            // Shaders are tried in order, covering both URP and built-in pipelines, and the first
            // one found is used.
            foreach (var name in new[] { "Universal Render Pipeline/Lit", "Standard", "Legacy Shaders/Specular", "Legacy Shaders/Diffuse" })
            {
                var shader = Shader.Find(name);
                if (shader == null) continue;
                metal = new Material(shader) { name = "PeltelixDemir", hideFlags = HideFlags.HideAndDontSave };
                var iron = new Color(0.22f, 0.23f, 0.25f);
                if (metal.HasProperty("_BaseColor")) metal.SetColor("_BaseColor", iron);
                if (metal.HasProperty("_Color")) metal.SetColor("_Color", iron);
                if (metal.HasProperty("_Metallic")) metal.SetFloat("_Metallic", 0.9f);
                if (metal.HasProperty("_Smoothness")) metal.SetFloat("_Smoothness", 0.55f);
                // Standard uses _Glossiness where URP Lit uses _Smoothness, so each is set when
                // present.
                if (metal.HasProperty("_Glossiness")) metal.SetFloat("_Glossiness", 0.55f);
                Plugin.Log.LogInfo("Hapis parmaklığı malzemesi: " + name);
                return metal;
            }
            try
            {
                // When none of the named shaders exists, a copy of the first scene material with a
                // shader is tinted instead, with its textures cleared so the plain colour shows.
                var renderers = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
                foreach (var mr in renderers)
                {
                    var m0 = mr != null ? mr.sharedMaterial : null;
                    if (m0 == null || m0.shader == null) continue;
                    metal = new Material(m0) { name = "PeltelixDemir", hideFlags = HideFlags.HideAndDontSave };
                    foreach (var tex in new[] { "_BaseMap", "_MainTex" })
                        if (metal.HasProperty(tex)) metal.SetTexture(tex, null);
                    var iron = new Color(0.22f, 0.23f, 0.25f);
                    if (metal.HasProperty("_BaseColor")) metal.SetColor("_BaseColor", iron);
                    if (metal.HasProperty("_Color")) metal.SetColor("_Color", iron);
                    Plugin.Log.LogInfo("Hapis parmaklığı malzemesi: " + m0.shader.name + " (sahneden)");
                    return metal;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Hapis parmaklığı malzemesi alınamadı: " + e.Message); }
            Plugin.Log.LogWarning("Hapis parmaklığı için gölgelendirici bulunamadı; varsayılan malzeme");
            // A null material makes Piece keep the primitive's default material.
            return null;
        }
    }
}
