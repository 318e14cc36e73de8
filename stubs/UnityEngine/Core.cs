// Stand-in for Unity's object model and player loop (UnityEngine: Object, GameObject, Component,
// Transform, Behaviour, MonoBehaviour, ScriptableObject, coroutines, Time, Debug, Application and the
// attributes). Host holds the calls a player program makes: start, one frame, end.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";
        [NonSerialized] internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Gives only the name, whereas Unity's Object.ToString gives the name followed by the type
        /// in parentheses.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object o) => Host.Destroy(o);
        public static void DestroyImmediate(Object o) => Host.DestroyImmediate(o);
        public static T Instantiate<T>(T original) where T : Object => Host.Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Host.Instantiate(original, parent);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            Host.objects.Add(this);
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) Host.behaviours.Add(mb);
            if (c is Collider2D col) Physics2D.colliders.Add(col);
            if (c is Rigidbody2D rb) Physics2D.bodies.Add(rb);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // As in Unity, a GameObject holds one Rigidbody2D, counting one that waits for its Destroy.
            if (type == typeof(Rigidbody2D) && GetComponent(type) != null) return null;
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(rc.type) == null) AddComponent(rc.type);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Host.Refresh(this);
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>()
        {
            var own = GetComponent(typeof(T));
            if (own != null) return (T)(object)own;
            foreach (var child in transform.children)
            {
                if (!child.gameObject.activeInHierarchy) continue;
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            Host.Refresh(this);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; if (go != null) Host.Refresh(go); }
        }
        public bool isActiveAndEnabled => isEnabled && !destroyed && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, live, started;
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        [NonSerialized] internal Action update, fixedUpdate, lateUpdate, onGUI;

        public Coroutine StartCoroutine(IEnumerator routine) => Host.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine c)
        {
            if (c == null) return;
            c.stopped = true;
            coroutines.Remove(c);
        }
        public void StopAllCoroutines()
        {
            foreach (var c in coroutines) c.stopped = true;
            coroutines.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            // Names the instance after its type, whereas Unity leaves the name of an instance from
            // CreateInstance empty.
            so.name = typeof(T).Name;
            Host.Call(so, "Awake");
            Host.Call(so, "OnEnable");
            return so;
        }
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 lossyScale => parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);

        public Vector3 position
        {
            get => parentTransform == null ? localPos : parentTransform.TransformPoint(localPos);
            set => localPos = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform == null ? value : parentTransform.rotation.Inverse() * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            var s = lossyScale;
            var p = rotation.Inverse() * (w - position);
            return new Vector3(s.x != 0 ? p.x / s.x : 0, s.y != 0 ? p.y / s.y : 0, s.z != 0 ? p.z / s.z : 0);
        }

        public void Rotate(float x, float y, float z) => localRot = localRot * Quaternion.Euler(x, y, z);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScl = new Vector3(ws.x / ps.x, ws.y / ps.y, ws.z / ps.z);
            }
            if (go != null) Host.Refresh(go);
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool stopped, done, fixedWait;
        internal object waitOn;          // a Coroutine to finish
        internal float until = -1f;      // scaled or unscaled time to pass
        internal bool realtime;
        internal int yieldFrame;
    }

    public static class Time
    {
        /// <summary>
        /// Time.time is not switched while fixed steps run, so FixedUpdate sees the frame's scaled
        /// time. In Unity, Time.time read inside FixedUpdate gives Time.fixedTime.
        /// </summary>
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void LogWarning(object m) => Console.Error.WriteLine("warning: " + m);
        public static void LogError(object m) => Console.Error.WriteLine("error: " + m);
        public static void LogException(Exception e) => Console.Error.WriteLine("exception: " + e);
    }

    public static class Application
    {
        /// <summary>Set by Quit; the player ends once it sees it.</summary>
        public static bool quitRequested { get; internal set; }
        /// <summary>
        /// Only sets quitRequested. Unity's Application.Quit in a player closes the application.
        /// </summary>
        public static void Quit() { quitRequested = true; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType t = RuntimeInitializeLoadType.AfterSceneLoad) { loadType = t; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type t) { type = t; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string menuName, fileName; }

    /// <summary>
    /// What Unity's player does around the scripts: loading a scene, running frames, ending. The
    /// console player and the tests call it.
    /// </summary>
    public static partial class Host
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static int suspendWake;
        static float fixedAccumulator;

        public static IEnumerable<GameObject> Objects => objects.Where(o => !o.destroyed);

        /// <summary>Runs every [RuntimeInitializeOnLoadMethod] of the given assemblies, as Unity does before the scene.</summary>
        public static void Start(params Assembly[] assemblies)
        {
            // Every marked method runs here, before the scene, whatever its loadType. Unity runs
            // AfterSceneLoad methods only after the first scene has loaded.
            foreach (var a in assemblies)
                foreach (var t in a.GetTypes())
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null) m.Invoke(null, null);
        }

        /// <summary>Builds a scene: objects made inside wake (Awake, OnEnable) only once all are made and wired.</summary>
        public static void LoadScene(Action build)
        {
            suspendWake++;
            try { build(); }
            finally { suspendWake--; }
            foreach (var o in objects.ToArray()) if (o.transform.parent == null) Refresh(o);
        }

        /// <summary>One frame of the player loop, dt seconds of unscaled time long.</summary>
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            float scaled = dt * Time.timeScale;
            Time.deltaTime = scaled;
            Time.time += scaled;
            InputState.BeginFrame();
            StartPending();

            fixedAccumulator += scaled;
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (var b in Live()) if (b.fixedUpdate != null && b.live) Run(b.fixedUpdate);
                Physics2D.Step(Time.fixedDeltaTime);
                foreach (var c in AllCoroutines()) if (c.fixedWait) { c.fixedWait = false; Advance(c); }
                Time.deltaTime = scaled;
            }

            StartPending();
            foreach (var b in Live()) if (b.update != null && b.live) Run(b.update);
            foreach (var c in AllCoroutines()) if (Due(c)) Advance(c);
            StartPending();
            foreach (var b in Live()) if (b.lateUpdate != null && b.live) Run(b.lateUpdate);
            GUI.labels.Clear();
            foreach (var b in Live()) if (b.onGUI != null && b.live) Run(b.onGUI);
            FlushDestroys();
        }

        /// <summary>Destroys every object at once, so a scene can be built again in the same process.</summary>
        public static void End()
        {
            foreach (var o in objects.ToArray()) if (o.transform.parent == null) Destroy(o);
            FlushDestroys();
            objects.Clear();
            behaviours.Clear();
            Physics2D.colliders.Clear();
            Physics2D.bodies.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.timeScale = 1f;
            Time.frameCount = 0;
            fixedAccumulator = 0f;
            Application.quitRequested = false;
            Random.Reseed();
            InputState.Reset();
            AudioSource.played.Clear();
            GUI.labels.Clear();
        }

        static MonoBehaviour[] Live() => behaviours.Where(b => b.live).ToArray();
        static Coroutine[] AllCoroutines() => behaviours.Where(b => b.coroutines.Count > 0).SelectMany(b => b.coroutines).ToArray();

        static void Run(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void StartPending()
        {
            foreach (var b in Live())
            {
                if (b.started || !b.live) continue;
                b.started = true;
                Call(b, "Start");
            }
        }

        internal static MethodInfo Find(Type t, string name, int args)
        {
            if (methods.TryGetValue((t, name + args), out var m)) return m;
            for (var k = t; k != null && m == null; k = k.BaseType)
                m = k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args);
            methods[(t, name + args)] = m;
            return m;
        }

        internal static void Call(object target, string message, params object[] args)
        {
            var m = Find(target.GetType(), message, args.Length);
            if (m == null) return;
            try
            {
                var r = m.Invoke(target, args);
                // A Start written as a coroutine runs as one.
                if (r is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static Action Bind(MonoBehaviour b, string name)
        {
            var m = Find(b.GetType(), name, 0);
            return m == null || m.ReturnType != typeof(void) ? null : (Action)Delegate.CreateDelegate(typeof(Action), b, m);
        }

        /// <summary>Brings every behaviour in the object and below in line with its activeness:
        /// Awake once when first active, OnEnable / OnDisable on each change, coroutines stopped
        /// when the object goes inactive.</summary>
        internal static void Refresh(GameObject go)
        {
            if (suspendWake > 0 || go.destroyed) return;
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (!mb.awoken && go.activeInHierarchy)
                {
                    mb.awoken = true;
                    mb.update = Bind(mb, "Update");
                    mb.fixedUpdate = Bind(mb, "FixedUpdate");
                    mb.lateUpdate = Bind(mb, "LateUpdate");
                    mb.onGUI = Bind(mb, "OnGUI");
                    Call(mb, "Awake");
                }
                bool want = mb.awoken && mb.enabled && !mb.destroyed && go.activeInHierarchy;
                if (want && !mb.live) { mb.live = true; Call(mb, "OnEnable"); }
                else if (!want && mb.live) { mb.live = false; Call(mb, "OnDisable"); }
                if (!go.activeInHierarchy) mb.StopAllCoroutines();
            }
            foreach (var child in go.transform.children.ToArray())
                if (!child.destroyed) Refresh(child.gameObject);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            owner.coroutines.Add(c);
            Advance(c);
            return c;
        }

        static bool Due(Coroutine c)
        {
            if (c.stopped || c.done || c.fixedWait || c.yieldFrame >= Time.frameCount) return false;
            if (c.waitOn is Coroutine other) return other.done || other.stopped;
            if (c.until >= 0f) return (c.realtime ? Time.unscaledTime : Time.time) >= c.until;
            return true;
        }

        /// <summary>Runs a coroutine to its next yield and records what it waits on.</summary>
        static void Advance(Coroutine c)
        {
            c.waitOn = null; c.until = -1f; c.fixedWait = false;
            while (!c.stopped)
            {
                if (c.stack.Count == 0) { c.done = true; c.owner.coroutines.Remove(c); return; }
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; c.owner.coroutines.Remove(c); return; }
                if (c.stopped) return;
                if (!more) { c.stack.Pop(); continue; }
                c.yieldFrame = Time.frameCount;
                c.realtime = top.Current is WaitForSecondsRealtime;
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case WaitForSeconds w: c.until = Time.time + w.seconds; break;
                    case WaitForSecondsRealtime w: c.until = Time.unscaledTime + w.seconds; break;
                    case WaitForFixedUpdate _: c.fixedWait = true; break;
                    case Coroutine other: c.waitOn = other; break;
                }
                return;
            }
        }

        internal static void Destroy(Object o)
        {
            if (o == null) return;
            // A ScriptableObject is marked destroyed at once and gets no OnDisable or OnDestroy.
            // Unity delays every Destroy until after the current update loop and sends those
            // messages.
            if (o is ScriptableObject) { o.destroyed = true; return; }
            pendingDestroy.Add(o);
        }

        internal static void DestroyImmediate(Object o)
        {
            if (o is GameObject g) DestroyTree(g);
            else if (o is Component c && !(c is Transform)) DestroyComponent(c);
        }

        static void FlushDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var o in batch) DestroyImmediate(o);
            }
        }

        static void DestroyTree(GameObject g)
        {
            if (g.destroyed) return;
            foreach (var child in g.transform.children.ToArray()) DestroyTree(child.gameObject);
            foreach (var c in g.components.ToArray()) DestroyComponent(c);
            g.destroyed = true;
            if (g.transform.parent != null) g.transform.parent.children.Remove(g.transform);
            objects.Remove(g);
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.live) { mb.live = false; Call(mb, "OnDisable"); }
                mb.StopAllCoroutines();
                if (mb.awoken) Call(mb, "OnDestroy");
                behaviours.Remove(mb);
            }
            c.destroyed = true;
            c.go.components.Remove(c);
            if (c is Collider2D col) Physics2D.colliders.Remove(col);
            if (c is Rigidbody2D rb) Physics2D.bodies.Remove(rb);
        }

        // ---------------------------------------------------------------- Instantiate

        internal static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var src = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject clone;
            suspendWake++;
            try
            {
                clone = CloneTree(src, parent, map);
                foreach (var pair in map)
                    if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            }
            finally { suspendWake--; }
            clone.name = src.name + "(Clone)";
            Refresh(clone);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = src.transform is RectTransform ? new GameObject(src.name, typeof(RectTransform)) : new GameObject(src.name);
            go.selfActive = src.selfActive;
            map[src] = go;
            map[src.transform] = go.transform;
            if (src.transform is RectTransform sr) ((RectTransform)go.transform).CopyLayout(sr);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.children.ToArray()) CloneTree(child.gameObject, go.transform, map);
            return go;
        }

        static readonly Assembly engine = typeof(Object).Assembly;

        /// <summary>Unity's serialization rule: an engine part copies its whole state; a script
        /// copies its public and [SerializeField] fields.</summary>
        static bool Serialized(FieldInfo f) =>
            !f.IsStatic && !f.IsNotSerialized && (f.DeclaringType.Assembly == engine ||
            (!f.IsInitOnly && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)));

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f)) f.SetValue(to, CloneValue(f.GetValue(from), map));
        }

        static object CloneValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                // A null field stays null in the copy. Unity's serializer instead gives a null
                // field of a plain serializable class a new default instance, and turns a null
                // array or List into an empty one.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                {
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(CloneValue(a.GetValue(i), map), i);
                    return copy;
                }
                case IList list when v.GetType().IsGenericType:
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) copy.Add(CloneValue(e, map));
                    return copy;
                }
            }
            var type = v.GetType();
            if (type.IsClass && type.IsSerializable && type.Assembly != engine)
            {
                var copy = Activator.CreateInstance(type, true);
                CopyFields(v, copy, map);
                return copy;
            }
            return v;
        }
    }
}
