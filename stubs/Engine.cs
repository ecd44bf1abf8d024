// Stand-in for Unity's engine core (UnityEngine): objects that compare equal to null once destroyed,
// game objects with their components, Instantiate cloning a whole tree, and the frame loop that the
// host drives (Awake, Start, Update, LateUpdate, OnDestroy and coroutines), with Time and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;

        public virtual string name { get; set; }

        private static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => ReferenceEquals(this, o) || o is null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        public static void Destroy(Object o)
        {
            if (o) GameLoop.Destroy(o);
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Cloner.Clone(original);
            copy.name = original.name + "(Clone)";
            copy.source = original.source ?? original;
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            GameLoop.RegisterTree(copy);
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameLoop.Live.OfType<T>().Where(c => includeInactive || ((Component)(Object)c).gameObject.activeInHierarchy).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        /// <summary>Loaded from a bundle: a prefab, never alive in the scene.</summary>
        internal bool isAsset;
        /// <summary>The prefab this object was cloned from.</summary>
        internal GameObject source;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool on)
        {
            activeSelf = on;
            if (on && !isAsset) GameLoop.WakeTree(this);
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (!isAsset) GameLoop.Register(c, true);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.components.OfType<T>());
            foreach (Transform child in g.transform) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => GameLoop.StartRoutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.stopped = true;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool stopped;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        /// <summary>Where save files go; the host sets it.</summary>
        public static string persistentDataPath { get; set; } = ".";
    }

    public static class Debug
    {
        /// <summary>Where the log goes: the host prints it.</summary>
        public static Action<string> Sink = Console.WriteLine;
        public static void Log(object message) => Sink?.Invoke(message?.ToString());
        public static void LogWarning(object message) => Log("warning: " + message);
        public static void LogException(Exception e) => Log("exception: " + e);
    }

    /// <summary>Copies a prefab's tree: objects, transforms and components with their serialized fields,
    /// references inside the tree pointing at the copies.</summary>
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject source)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject copy = Copy(source, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            return copy;
        }

        private static GameObject Copy(GameObject g, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var n = new GameObject(g.name) { layer = g.layer, activeSelf = g.activeSelf };
            n.transform.localPosition = g.transform.localPosition;
            n.transform.localRotation = g.transform.localRotation;
            n.transform.localScale = g.transform.localScale;
            map[g] = n;
            map[g.transform] = n.transform;
            foreach (Component c in g.components.Where(c => !(c is Transform)))
            {
                var k = (Component)Activator.CreateInstance(c.GetType(), true);
                n.Attach(k);
                map[c] = k;
                pairs.Add((c, k));
            }
            foreach (Transform child in g.transform) Copy(child.gameObject, map, pairs).transform.SetParent(n.transform, false);
            return n;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                        && Remap(f.GetValue(from), map, out object v))
                        f.SetValue(to, v);
        }

        private static bool Remap(object v, Dictionary<Object, Object> map, out object r)
        {
            r = v;
            if (v == null || v is string || v.GetType().IsValueType) return true;
            if (v is Object o)
            {
                r = map.TryGetValue(o, out Object m) ? m : o;
                return true;
            }
            if (v is Array a)
            {
                var b = (Array)a.Clone();
                for (int i = 0; i < b.Length; i++)
                    if (Remap(a.GetValue(i), map, out object e)) b.SetValue(e, i);
                r = b;
                return true;
            }
            return false;
        }
    }

    /// <summary>The engine's player loop, driven by the host one frame at a time.</summary>
    public static class GameLoop
    {
        private sealed class Life
        {
            public Action awake, start, update, late, destroy;
            public bool awoken, started;
        }

        private static readonly List<Component> live = new List<Component>();
        private static readonly Dictionary<Component, Life> lives = new Dictionary<Component, Life>();
        private static readonly Dictionary<(Type, string), MethodInfo> hooks = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly List<Object> doomed = new List<Object>();

        internal static IEnumerable<Component> Live => live.Where(c => !c.destroyed);

        internal static void RegisterTree(GameObject g)
        {
            var all = g.GetComponentsInChildren<Component>(true);
            foreach (Component c in all) Register(c, false);
            foreach (Component c in all) Wake(c);
        }

        internal static void Register(Component c, bool wake)
        {
            live.Add(c);
            if (c is Behaviour)
                lives[c] = new Life
                {
                    awake = Hook(c, "Awake"), start = Hook(c, "Start"), update = Hook(c, "Update"),
                    late = Hook(c, "LateUpdate"), destroy = Hook(c, "OnDestroy")
                };
            if (wake) Wake(c);
        }

        private static Action Hook(Component c, string name)
        {
            Type type = c.GetType();
            if (!hooks.TryGetValue((type, name), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                hooks[(type, name)] = m;
            }
            return m == null || m.ReturnType != typeof(void) ? null : (Action)Delegate.CreateDelegate(typeof(Action), c, m);
        }

        private static void Wake(Component c)
        {
            if (lives.TryGetValue(c, out Life l) && !l.awoken && !c.destroyed && c.gameObject.activeInHierarchy)
            {
                l.awoken = true;
                Call(l.awake);
            }
        }

        internal static void WakeTree(GameObject g)
        {
            foreach (Component c in g.GetComponentsInChildren<Component>(false)) Wake(c);
        }

        private static void Call(Action a)
        {
            try { a?.Invoke(); }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException t ? t.InnerException : e); }
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            routines.Add(c);
            Step(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            // each yield waits a frame
            if (c.stopped || !c.owner || !c.owner.gameObject.activeInHierarchy) return;
            try { c.stopped = !c.routine.MoveNext(); }
            catch (Exception e)
            {
                Debug.LogException(e);
                c.stopped = true;
            }
        }

        internal static void Destroy(Object o) => doomed.Add(o);

        private static bool Runs(Component c, out Life l) =>
            lives.TryGetValue(c, out l) && l.awoken && !c.destroyed && ((Behaviour)c).enabled && c.gameObject.activeInHierarchy;

        /// <summary>Runs one frame of <paramref name="dt"/> seconds.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Reap();
            Component[] now = live.ToArray();
            foreach (Component c in now)
                if (Runs(c, out Life l) && !l.started)
                {
                    l.started = true;
                    Call(l.start);
                }
            foreach (Component c in now)
                if (Runs(c, out Life l) && l.started) Call(l.update);
            foreach (Coroutine r in routines.ToArray()) Step(r);
            routines.RemoveAll(r => r.stopped || !r.owner);
            foreach (Component c in now)
                if (Runs(c, out Life l) && l.started) Call(l.late);
            Reap();
        }

        private static void Reap()
        {
            while (doomed.Count > 0)
            {
                Object o = doomed[0];
                doomed.RemoveAt(0);
                if (o.destroyed) continue;
                if (o is GameObject g)
                {
                    g.transform.SetParent(null, true);
                    foreach (Component c in g.GetComponentsInChildren<Component>(true)) Kill(c);
                    foreach (Transform t in g.GetComponentsInChildren<Transform>(true)) t.gameObject.destroyed = true;
                }
                else if (o is Component c)
                {
                    c.gameObject.components.Remove(c);
                    Kill(c);
                }
                else o.destroyed = true;
            }
        }

        private static void Kill(Component c)
        {
            if (lives.TryGetValue(c, out Life l) && l.awoken) Call(l.destroy);
            c.destroyed = true;
            live.Remove(c);
            lives.Remove(c);
        }
    }
}
