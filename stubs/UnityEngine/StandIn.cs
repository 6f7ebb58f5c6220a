// Stand-in for the Unity engine's own player loop and object store. Not a Unity API: a host (GameHost, tests) calls
// StandIn.Frame(deltaTime) for each frame and StandIn.Press/Release to set keys; the rest is used by the stand-in itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static class StandIn
    {
        private static readonly object Gate = new object();
        private static readonly List<Object> LiveObjects = new List<Object>();
        private static readonly HashSet<IntPtr> Dead = new HashSet<IntPtr>();
        // By reference: Unity's == makes every destroyed object equal to every other.
        private static readonly HashSet<Component> Awoken = new HashSet<Component>(ReferenceEqualityComparer.Instance);
        private static readonly List<MonoBehaviour> ToStart = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> ToDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Hooks = new Dictionary<(Type, string), MethodInfo>();
        private static bool _inFrame;

        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        /// <summary>Runs one frame: Time advances by deltaTime, new behaviours get Start, then every active and
        /// enabled MonoBehaviour gets Update, then LateUpdate; destroyed objects end; keys pressed for it are released from "down".</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            _inFrame = true;
            try
            {
                List<MonoBehaviour> starting;
                lock (Gate) { starting = ToStart.ToList(); ToStart.Clear(); }
                foreach (var b in starting) if (b && b.isActiveAndEnabled) RunHook(b, "Start"); else if (b) lock (Gate) ToStart.Add(b);
                foreach (var b in Running()) if (b.isActiveAndEnabled && b) RunHook(b, "Update");
                foreach (var b in Running()) if (b.isActiveAndEnabled && b) RunHook(b, "LateUpdate");
            }
            finally { _inFrame = false; }
            List<Object> ending;
            lock (Gate)
            {
                ending = ToDestroy.Where(d => d.at <= Time.time).Select(d => d.obj).ToList();
                ToDestroy.RemoveAll(d => d.at <= Time.time);
            }
            foreach (var o in ending) if (o) o.End();
            Down.Clear(); Up.Clear();
            Input.inputString = "";
        }

        /// <summary>Holds a key (or mouse button as KeyCode.Mouse0..) down: GetKey is true until Release, GetKeyDown for the next frame.</summary>
        public static void Press(KeyCode key) { if (Held.Add(key)) { Down.Add(key); } }

        /// <summary>The application quits: live behaviours get OnApplicationQuit, then Application.quitting is raised.</summary>
        public static void Quit()
        {
            foreach (var b in Running()) RunHook(b, "OnApplicationQuit");
            Application.quitting?.Invoke();
        }

        /// <summary>Lets a held key go: GetKeyUp is true for the next frame.</summary>
        public static void Release(KeyCode key) { if (Held.Remove(key)) { Up.Add(key); } }

        private static List<MonoBehaviour> Running()
        {
            lock (Gate)
            {
                var waiting = new HashSet<MonoBehaviour>(ToStart, ReferenceEqualityComparer.Instance);
                return LiveObjects.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled && !waiting.Contains(b)).ToList();
            }
        }

        internal static void Register(Object o) { lock (Gate) LiveObjects.Add(o); }
        internal static bool IsDead(IntPtr p) { lock (Gate) return Dead.Contains(p); }

        internal static void Kill(Object o)
        {
            lock (Gate)
            {
                Dead.Add(o.Pointer);
                LiveObjects.RemoveAll(x => ReferenceEquals(x, o));
                ToStart.RemoveAll(x => ReferenceEquals(x, o));
                if (o is Component c) Awoken.Remove(c);
            }
            o.MarkCollected();
        }

        internal static void DestroyLater(Object o, float t)
        {
            if (!_inFrame && t <= 0f) { o.End(); return; }
            lock (Gate) ToDestroy.Add((o, Time.time + t));
        }

        // Live objects of a type; components only on active GameObjects unless includeInactive.
        internal static List<T> Live<T>(bool includeInactive)
        {
            lock (Gate)
                return LiveObjects.Where(o => includeInactive
                    || (o is Component c ? c.go != null && c.go.activeInHierarchy : o is not GameObject g || g.activeInHierarchy)).OfType<T>().ToList();
        }

        internal static Il2CppArrayBase<T> Array<T>(IEnumerable<T> items) => new StandInArray<T>(items.ToArray());

        private sealed class StandInArray<T> : Il2CppArrayBase<T>
        {
            public StandInArray(T[] items) : base(items) { }
        }

        private static readonly Dictionary<Il2CppSystem.Type, Type> Managed = new Dictionary<Il2CppSystem.Type, Type>();

        // The managed type an Il2CppSystem.Type stands for, looked up among the loaded assemblies.
        internal static Type ManagedType(Il2CppSystem.Type type)
        {
            lock (Managed)
            {
                if (Managed.TryGetValue(type, out var t)) return t;
                t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(type.FullName, false))
                    .FirstOrDefault(x => x != null && x.AssemblyQualifiedName == type.AssemblyQualifiedName)
                    ?? throw new TypeLoadException("No loaded type " + type.AssemblyQualifiedName);
                return Managed[type] = t;
            }
        }
        internal static bool Is(object o, Il2CppSystem.Type type) => ManagedType(type).IsInstanceOfType(o);

        // Makes an object as the engine does: through its (IntPtr) constructor when it has one, else its parameterless one.
        internal static Object Construct(Type type)
        {
            var withPtr = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IntPtr) }, null);
            return (Object)(withPtr != null ? withPtr.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type, true));
        }

        internal static Object CopyFields(Object from, Object to)
        {
            for (var t = from.GetType(); t != typeof(Il2CppSystem.Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(to, f.GetValue(from));
            return to;
        }

        // Fields holding an object of the map get its counterpart.
        internal static void Remap(Object o, Dictionary<Object, Object> map)
        {
            for (var t = o.GetType(); t != typeof(Il2CppSystem.Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && f.GetValue(o) is Object v && map.TryGetValue(v, out var to)) f.SetValue(o, to);
        }

        // A component joined a GameObject: Awake and OnEnable if the object is active, Start before its first Update.
        internal static void Added(Component c)
        {
            if (c.go.activeInHierarchy) Wake(c);
        }

        // go became active or inactive in the hierarchy: its components (and those below it that follow it) hear of it.
        internal static void Activated(GameObject go, bool active)
        {
            foreach (var c in go.GetComponentsInChildren<Component>(true).ToList())
            {
                bool follows = true;
                for (var t = c.go.transform; t != go.transform && follows; t = t.parent) follows = t.gameObject.activeSelf;
                if (!follows) continue;
                if (active) { if (!Awoken.Contains(c)) Wake(c); else if (c is not Behaviour b || b.enabled) RunHook(c, "OnEnable"); }
                else if (Awoken.Contains(c) && (c is not Behaviour b || b.enabled)) RunHook(c, "OnDisable");
            }
        }

        // A component ends: OnDisable if it was running, OnDestroy if it was ever awake.
        internal static void Ending(Component c)
        {
            if (!Awoken.Contains(c)) return;
            if (c.go != null && c.go.activeInHierarchy && (c is not Behaviour b || b.enabled)) RunHook(c, "OnDisable");
            RunHook(c, "OnDestroy");
        }

        private static void Wake(Component c)
        {
            lock (Gate) Awoken.Add(c);
            RunHook(c, "Awake");
            if (c is Behaviour b && b.enabled && c) RunHook(c, "OnEnable");
            if (c is MonoBehaviour m && m) lock (Gate) ToStart.Add(m);
        }

        // Calls a Unity message method (any access level, as Unity finds them); an exception goes to the log, as in Unity.
        internal static void RunHook(Object o, string name)
        {
            MethodInfo m;
            var type = o.GetType();
            lock (Gate)
            {
                if (!Hooks.TryGetValue((type, name), out m))
                {
                    for (var t = type; t != null && m == null && t != typeof(Object); t = t.BaseType)
                        m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    Hooks[(type, name)] = m;
                }
            }
            if (m == null) return;
            try { m.Invoke(o, null); }
            catch (TargetInvocationException e) { Application.CallLogCallback(e.InnerException.ToString(), e.InnerException.StackTrace ?? "", LogType.Exception, true); }
        }
    }
}
