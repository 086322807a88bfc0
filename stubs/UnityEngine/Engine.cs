// Stand-in for the Unity engine's object model (UnityEngine): a scene list of GameObjects with
// components and parent/child transforms, Instantiate/Destroy/Find, and a player loop (Engine.Tick)
// that runs Awake/Start, Update/LateUpdate and coroutines. Not an engine: nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId = 1;
        private readonly int id = nextId++;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        internal bool dontDestroyOnLoad;
        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) || !Alive(b)) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, null, null);
        /// <summary>
        /// worldPositionStays is ignored: the clone always keeps its local position under the
        /// parent. Unity keeps the world position when this is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, position, rotation);
        public static Object Instantiate(Object original) => Engine.Clone(original, null, null, null);

        public static void Destroy(Object obj) => Engine.Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) { if (target) target.dontDestroyOnLoad = true; }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Engine.Find<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.Find<T>(includeInactive).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene;
        private bool active = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] types) : this(name, true)
        {
            foreach (var t in types)
                if (typeof(Transform).IsAssignableFrom(t)) components[0] = new RectTransform { gameObject = this };
                else AddComponent(t);
        }
        /// <summary>For asset stand-ins: a GameObject kept outside the scene, as a prefab is.</summary>
        internal GameObject(string name, bool scene)
        {
            this.name = name;
            inScene = scene;
            components.Add(new Transform { gameObject = this });
            if (scene) Engine.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Activating runs Awake and OnEnable only for behaviours never woken before, and
        /// deactivating calls nothing. Unity calls OnDisable on each deactivation and OnEnable on
        /// each reactivation.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (value && inScene) foreach (var b in GetComponentsInChildren<Component>(true)) Engine.Wake(b);
        }
        public bool isStatic { get; set; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (inScene && activeInHierarchy) Engine.Wake(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (component as Object); }
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(Transform t, bool inactive, List<T> list)
        {
            if (!inactive && !t.gameObject.activeSelf) return;
            list.AddRange(t.gameObject.GetComponents<T>());
            foreach (var child in t.children) Collect(child, inactive, list);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null && (c as Object)) return c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>()
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            // A Cylinder gets a MeshCollider here, whereas Unity gives it a CapsuleCollider; Plane
            // and Quad get a MeshCollider in both.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<MeshCollider>();
            return go;
        }
        /// <summary>
        /// Unity's GameObject.Find also accepts a "/"-separated path. Here only a whole name
        /// matches, so "A/B" finds nothing unless an object has exactly that name.
        /// </summary>
        public static GameObject Find(string name) => Engine.objects.FirstOrDefault(g => !g.destroyed && g.name == name && g.activeInHierarchy);
        public static GameObject FindWithTag(string tag) => Engine.objects.FirstOrDefault(g => !g.destroyed && g.tag == tag && g.activeInHierarchy);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.objects.Where(g => !g.destroyed && g.tag == tag && g.activeInHierarchy).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        /// <summary>As in the engine, a component's name is its GameObject's.</summary>
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled calls neither OnEnable nor OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal float resumeAt;
        internal MonoBehaviour owner;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoke, started;
        public bool useGUILayout { get; set; } = true;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Engine.coroutines) if (c.owner == this && c.stack.Contains(routine)) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in Engine.coroutines) if (c.owner == this) c.done = true; }
        public static void print(object message) => Debug.Log(message);
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public sealed class DefaultExecutionOrderAttribute : Attribute { public DefaultExecutionOrderAttribute(int order) { } }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; } }
    public sealed class WaitUntil : YieldInstruction { internal readonly Func<bool> predicate; public WaitUntil(Func<bool> predicate) { this.predicate = predicate; } }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        /// <summary>
        /// timeScale is stored but never read, so it slows nothing. The unscaled and realtime
        /// values read the same clock, which moves only by Tick's dt, so WaitForSecondsRealtime
        /// waits just as WaitForSeconds does.
        /// </summary>
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => time;
        public static double timeAsDouble => time;
        public static float timeSinceLevelLoad => time;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.WriteLine(e);
    }

    /// <summary>The player loop: the host (example, tests) calls Tick once per frame.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        private static readonly List<MonoBehaviour> toStart = new List<MonoBehaviour>();

        /// <summary>Empties the scene (what was in it counts as destroyed) and resets the clock.</summary>
        public static void Reset()
        {
            foreach (var g in objects) { g.destroyed = true; foreach (var c in g.components) c.destroyed = true; }
            objects.Clear(); coroutines.Clear(); pendingDestroy.Clear(); toStart.Clear();
            Time.time = 0f; Time.frameCount = 0;
        }

        public static IEnumerable<GameObject> SceneObjects => objects.Where(g => !g.destroyed).ToArray();

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Tick(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (var b in toStart.ToArray())
            {
                if (!b || !b.isActiveAndEnabled || b.started) continue;
                b.started = true;
                toStart.Remove(b);
                Call(b, "Start");
            }
            // No FixedUpdate or physics step runs in this loop, unlike Unity.
            Each("Update");
            foreach (var agent in Object.FindObjectsOfType<AI.NavMeshAgent>()) agent.Step(dt);
            StepCoroutines();
            Each("LateUpdate");
            foreach (var d in pendingDestroy.ToArray())
                if (d.at <= Time.time) { pendingDestroy.Remove(d); DestroyNow(d.obj); }
            objects.RemoveAll(g => g.destroyed);
            coroutines.RemoveAll(c => c.done);
        }

        /// <summary>Runs frames of dt seconds until the given seconds have passed.</summary>
        public static void Run(float seconds, float dt = 0.05f)
        {
            for (float end = Time.time + seconds - dt * 0.5f; Time.time < end;) Tick(dt);
        }

        private static void Each(string method)
        {
            foreach (var g in objects.ToArray())
            {
                if (g.destroyed || !g.activeInHierarchy) continue;
                foreach (var c in g.components.ToArray())
                    if (c is MonoBehaviour b && !b.destroyed && b.enabled && b.started) Call(b, method);
            }
        }

        internal static void Call(MonoBehaviour b, string method)
        {
            for (var t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    var result = m.Invoke(b, null);
                    if (result is IEnumerator routine) StartCoroutine(b, routine);
                }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }

        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour b) || b.awoke || !c.gameObject.inScene || !c.gameObject.activeInHierarchy) return;
            b.awoke = true;
            Call(b, "Awake");
            if (b.enabled) Call(b, "OnEnable");
            toStart.Add(b);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        private static void StepCoroutines()
        {
            foreach (var c in coroutines.ToArray()) if (!c.done) Step(c);
        }

        private static bool Waiting(Coroutine c)
        {
            switch (c.waiting)
            {
                case WaitForSeconds _: case WaitForSecondsRealtime _: return Time.time < c.resumeAt;
                case WaitUntil u: return !u.predicate();
                case Coroutine inner: return !inner.done;
                default: return false;
            }
        }

        private static void Step(Coroutine c)
        {
            if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
            if (Waiting(c)) return;
            c.waiting = null;
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!more) { c.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waiting = y;
                if (y is WaitForSeconds s) c.resumeAt = Time.time + s.seconds;
                else if (y is WaitForSecondsRealtime r) c.resumeAt = Time.time + r.seconds;
                return;
            }
            c.done = true;
        }

        internal static IEnumerable<T> Find<T>(bool inactive) where T : Object
        {
            foreach (var g in objects.ToArray())
            {
                if (g.destroyed || (!inactive && !g.activeInHierarchy)) continue;
                if (g is T self) yield return self;
                foreach (var c in g.components) if (c is T t && !c.destroyed) yield return t;
            }
        }

        internal static void Destroy(Object obj, float t)
        {
            if (!ReferenceEquals(obj, null)) pendingDestroy.Add((obj, Time.time + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is GameObject g)
            {
                foreach (var child in g.transform.children.ToArray()) DestroyNow(child.gameObject);
                // Only OnDestroy runs here, whereas Unity first calls OnDisable on the enabled
                // behaviours of an active object it destroys; the same holds for a single
                // component below.
                foreach (var c in g.components.ToArray())
                {
                    if (c is MonoBehaviour b && b.awoke) Call(b, "OnDestroy");
                    c.destroyed = true;
                }
                g.transform.SetParent(null);
                g.destroyed = true;
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour b && b.awoke) Call(b, "OnDestroy");
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        /// <summary>Clones a GameObject tree (or a component's tree) with its components; references inside the tree point at the copies.</summary>
        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (!(original is GameObject) && !(original is Component))
            {
                // A plain object gets a shallow member copy. The copy keeps the original's name
                // and instance id, whereas Unity adds "(Clone)" to the name and gives every
                // instantiated object a new id.
                var copy = (Object)Memberwise.Invoke(original, null);
                copy.destroyed = false;
                return copy;
            }
            var root = original is Component oc ? oc.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            var clone = CopyTree(root, map);
            foreach (var c in map.Values.OfType<Component>()) Remap(c, map);
            clone.name = root.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            foreach (var c in clone.GetComponentsInChildren<Component>(true)) Wake(c);
            return original is Component ? map[original] : clone;
        }

        private static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static GameObject CopyTree(GameObject g, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(g.name, true) { layer = g.layer, tag = g.tag };
            copy.SetActive(g.activeSelf);
            map[g] = copy;
            var t = copy.transform;
            t.localPosition = g.transform.localPosition; t.localRotation = g.transform.localRotation; t.localScale = g.transform.localScale;
            map[g.transform] = t;
            foreach (var c in g.components.Skip(1))
            {
                // Components other than behaviours are member copies. Each keeps the original's
                // instance id and shares its reference-type members, such as an AudioSource's
                // played list. Unity gives each copy its own id and state.
                var cc = c is MonoBehaviour ? CopyFields(c) : (Component)Memberwise.Invoke(c, null);
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in g.transform.children) CopyTree(child.gameObject, map).transform.SetParent(t, false);
            return copy;
        }

        /// <summary>As the engine does: a new behaviour (own initial state) with the original's serialized fields.</summary>
        private static Component CopyFields(Component c)
        {
            var copy = (Component)Activator.CreateInstance(c.GetType(), true);
            foreach (var f in Fields(c.GetType()))
                if (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsDefined(typeof(NonSerializedAttribute), true))
                    f.SetValue(copy, f.GetValue(c));
            copy.name = c.name;
            return copy;
        }

        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(c.GetType()))
            {
                var v = f.GetValue(c);
                if (v is Object o && map.TryGetValue(o, out var m)) f.SetValue(c, m);
                else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                {
                    var na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++) if (na.GetValue(i) is Object e && map.TryGetValue(e, out var me)) na.SetValue(me, i);
                    f.SetValue(c, na);
                }
            }
        }
    }
}
