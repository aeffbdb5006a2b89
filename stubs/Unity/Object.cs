// Stand-in for the Unity engine (UnityEngine core module): objects, components, behaviours and
// coroutines, driven one frame at a time by EngineLoop. Not the engine; only what the mod calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        int id = System.Threading.Interlocked.Increment(ref nextId);
        // A copy made by Instantiate is a new object with its own instance id, as in the engine.
        internal void Renumber() => id = System.Threading.Interlocked.Increment(ref nextId);
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override string ToString() => name;

        // Unity's null check: a destroyed object compares equal to null.
        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aa = Alive(a), bb = Alive(b);
            if (!aa || !bb) return aa == bb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object o) { if (Alive(o)) EngineLoop.destroyQueue.Add(o); }
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            // Marks the root of whatever object is given; Unity applies DontDestroyOnLoad only to
            // root objects and warns for others.
            if (go != null) go.transform.root.gameObject.keep = true;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            var copy = GameObject.Clone(go, position, rotation);
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            var found = new List<T>();
            // The sort mode is ignored, so results follow the order of all, where clones are moved
            // to the end, and FindFirstObjectByType gives the first match in that order rather
            // than the lowest instance id.
            foreach (var go in GameObject.all.ToList())
            {
                if (!go.activeInHierarchy || go.destroyed) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keep, asset;
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components) : this(name, false, components) { }

        internal GameObject(string name, bool asset, params Type[] types)
        {
            this.name = name;
            this.asset = asset;
            var rect = types.Contains(typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            if (!asset) all.Add(this);
            foreach (var t in types) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        /// <summary>An object kept outside the scene, as a prefab is: never found, never updated.</summary>
        internal static GameObject Asset(string name) => new GameObject(name, true);

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        internal bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && !asset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was && !activeInHierarchy) foreach (var b in AllBehaviours()) b.Send("OnDisable");
            if (!was && activeInHierarchy) foreach (var b in AllBehaviours()) { b.Wake(); if (b.enabled) b.Send("OnEnable"); }
        }

        IEnumerable<Behaviour> AllBehaviours() => GetComponentsInChildren<Behaviour>(true);

        void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (type == typeof(BoxCollider) || type.IsSubclassOf(typeof(Collider))) Physics.colliders.Add((Collider)c);
            if (c is Behaviour b && activeInHierarchy) { b.Wake(); if (b.enabled) b.Send("OnEnable"); }
            return c;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        internal Component[] GetComponents() => components.Where(c => !c.destroyed).ToArray();
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every primitive gets a unit BoxCollider and a MeshRenderer with no mesh; Unity adds
            // a MeshFilter and a collider shaped to the primitive, such as a sphere or capsule, or
            // a mesh collider for Plane and Quad.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            var box = go.AddComponent<BoxCollider>();
            box.size = Vector3.one;
            return go;
        }

        internal static GameObject Clone(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(original, map);
            foreach (var pair in map.ToList())
                if (pair.Value is Component c) Remap(c, map);
            copy.name = original.name + "(Clone)";
            copy.transform.SetPositionAndRotation(position, rotation);
            foreach (var b in copy.GetComponentsInChildren<Behaviour>(true)) if (b.gameObject.activeInHierarchy) { b.Wake(); if (b.enabled) b.Send("OnEnable"); }
            return copy;
        }

        static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name, false) { active = original.active };
            copy.components.Clear();
            map[original] = copy;
            foreach (var c in original.components)
            {
                // Copies every field shallowly, private and unserialized ones too, so lists and
                // other reference fields are shared with the original unless ResetIdentity
                // replaces them; Unity's Instantiate copies only serialized fields, and it copies
                // serialized lists rather than sharing them.
                var k = (Component)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, null);
                k.ResetIdentity();
                copy.Attach(k);
                if (k is Collider col) Physics.colliders.Add(col);
                map[c] = k;
            }
            var t = copy.transform;
            t.children.Clear();
            t.parentTransform = null;
            foreach (var child in original.transform.children.ToList())
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.parentTransform = t;
                t.children.Add(cc.transform);
                all.Remove(cc);
                all.Add(cc);
            }
            return copy;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Only fields whose declared type is an Object are redirected to their copies; Object
            // references held inside lists or arrays still point into the original tree, while
            // Unity remaps those too.
            for (var type = c.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var n))
                        f.SetValue(c, n);
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in components.ToList()) c.DestroyNow();
            destroyed = true;
            transform.parent?.children.Remove(transform);
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : ""; set { if (gameObject != null) gameObject.name = value; } }

        internal virtual void ResetIdentity() { destroyed = false; Renumber(); }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        internal virtual void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b)
            {
                if (b.enabled && gameObject.activeInHierarchy) b.Send("OnDisable");
                b.StopAll();
                b.Send("OnDestroy");
            }
            if (this is Collider col) Physics.colliders.Remove(col);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awake, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
            }
        }
        internal bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.activeInHierarchy;

        internal override void ResetIdentity()
        {
            base.ResetIdentity();
            awake = started = false;
            typeof(Behaviour).GetField(nameof(coroutines), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, new List<Coroutine>());
        }

        internal void Wake() { if (awake) return; awake = true; Send("Awake"); }

        // Messages are found by name, private or public, as the engine does.
        internal void Send(string message)
        {
            var m = Find(message);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal bool Has(string message) => Find(message) != null;

        // The message method, looked up once for each type and name: every frame asks again.
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        MethodInfo Find(string message)
        {
            var key = (GetType(), message);
            lock (messages)
            {
                if (messages.TryGetValue(key, out var found)) return found;
                for (var t = GetType(); t != null && t != typeof(Behaviour) && found == null; t = t.BaseType)
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return messages[key] = found;
            }
        }

        internal void StopAll() { foreach (var c in coroutines.ToList()) c.Stop(); coroutines.Clear(); }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Run();
            return c;
        }

        public void StopCoroutine(Coroutine routine) { if (routine == null) return; routine.Stop(); coroutines.Remove(routine); }
    }

    public class YieldInstruction { }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly double until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartupAsDouble + time; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        readonly long bornFrame = EngineLoop.frameCount;
        object waiting;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        // Once a frame: goes on when what it waits for is over, never in the frame it began.
        internal void Tick()
        {
            if (done || bornFrame == EngineLoop.frameCount) return;
            if (waiting is WaitForSecondsRealtime w && Time.realtimeSinceStartupAsDouble < w.until) return;
            if (waiting is Coroutine c && !c.done) return;
            waiting = null;
            Run();
        }

        // Runs until the routine yields something to wait for; a nested IEnumerator runs to its
        // end before the outer one goes on.
        internal void Run()
        {
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) { done = true; owner.coroutines.Remove(this); return; }
                    continue;
                }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                waiting = top.Current;
                return;
            }
        }

        // A stopped coroutine is disposed, so the routine's finally blocks run.
        internal void Stop()
        {
            if (done) return;
            done = true;
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                try { (e as IDisposable)?.Dispose(); } catch (Exception ex) { Debug.LogException(ex); }
            }
            owner.coroutines.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 scale = Vector3.one;

        internal override void ResetIdentity()
        {
            base.ResetIdentity();
            typeof(Transform).GetField(nameof(children), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, new List<Transform>());
        }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        internal int childCount => children.Count;
        internal Transform GetChild(int i) => children[i];

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var pos = position; var rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => scale; set => scale = value; }
        internal Vector3 lossyScale => parentTransform == null ? scale : Vector3.Scale(parentTransform.lossyScale, scale);

        public Vector3 position
        {
            get => parentTransform == null ? localPos : parentTransform.position + parentTransform.rotation * Vector3.Scale(parentTransform.lossyScale, localPos);
            set
            {
                if (parentTransform == null) { localPos = value; return; }
                var inv = Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
                var s = parentTransform.lossyScale;
                localPos = new Vector3(s.x == 0 ? 0 : inv.x / s.x, s.y == 0 ? 0 : inv.y / s.y, s.z == 0 ? 0 : inv.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        /// <summary>
        /// Matches direct children by exact name only; Unity's Find also takes a slash-separated
        /// path down the hierarchy.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        IEnumerable<Transform> Tree(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy && !gameObject.asset) yield break;
            yield return this;
            foreach (var c in children.ToList())
                foreach (var d in c.Tree(includeInactive)) yield return d;
        }

        public new T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public new T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(t => t.gameObject.components.Where(c => !c.destroyed).OfType<T>()).ToArray();
        public new T GetComponentInParent<T>()
        {
            // Inactive objects are checked too; Unity's GetComponentInParent without
            // includeInactive returns components only from active objects.
            for (var t = this; t != null; t = t.parentTransform)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Both methods write to standard output, not to a Unity log.
        /// </summary>
        internal static void LogWarning(object message) => Console.WriteLine(message);
        internal static void LogException(Exception e) => Console.WriteLine("[motor] hata: " + e);
    }
}
