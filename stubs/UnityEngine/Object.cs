// Stand-in for UnityEngine.Object and the component hierarchy: Component, Behaviour, MonoBehaviour, ScriptableObject,
// GameObject (components, activity, Unity's messages) and Transform (a real parent/child hierarchy).
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        // A fresh object (no pointer given) joins the live objects; a wrapper of an existing pointer does not.
        public Object() { StandIn.Register(this); }
        public Object(IntPtr pointer) : base(pointer) { if (pointer == IntPtr.Zero) StandIn.Register(this); }
        // A component's name is its GameObject's, as in Unity; any other object keeps it per pointer, like a game field,
        // so every wrapper of one pointer reads it.
        public string name
        {
            get => this is Component c && c.go != null ? c.go.name : Get<string>();
            set { if (this is Component c && c.go != null) c.go.name = value; else Set(value); }
        }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// The ID here is the pointer cast to int, while Unity hands out its own instance IDs that
        /// are unrelated to any pointer.
        /// </summary>
        public int GetInstanceID() => (int)Pointer;

        // Unity's "alive" test: a destroyed object compares equal to null.
        internal bool Alive => !StandIn.IsDead(Pointer);
        internal void MarkCollected() { WasCollected = true; }

        private static bool Same(Object a, Object b)
        {
            bool aNull = a is null || !a.Alive, bNull = b is null || !b.Alive;
            if (aNull || bNull) return aNull && bNull;
            return a.Pointer == b.Pointer;
        }
        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object o) => o is not null && o.Alive;
        public override bool Equals(object o) => o is Object u ? Same(this, u) : false;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => $"{name} ({GetType().FullName})";

        // Destroy ends the object at the end of the current frame step (at once if no step runs).
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) StandIn.DestroyLater(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) obj.End(); }
        /// <summary>
        /// The asset flag is ignored in this stub, so this call acts exactly like the one-argument
        /// form.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);
        /// <summary>
        /// Does nothing in this stub; Unity keeps the target's root object alive when a new scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // Ends this object; GameObject and Component widen it to their hierarchy.
        internal virtual void End() => StandIn.Kill(this);

        // Copy used by Instantiate; GameObject copies its hierarchy, others copy their fields and stored values.
        internal virtual Object Copy() { var copy = StandIn.CopyFields(this, StandIn.Construct(GetType())); CopyNative(this, copy); return copy; }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = (T)Clone(original, null, true);
            Transform t = c is GameObject g ? g.transform : (c as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return c;
        }

        private static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component comp)
            {
                var go = (GameObject)Clone(comp.gameObject, parent, worldPositionStays);
                int i = comp.gameObject.components.IndexOf(comp);
                return go.components[i];
            }
            var copy = original.Copy();
            copy.name = original.name + "(Clone)";
            if (copy is GameObject cg)
            {
                // References to objects of the copied hierarchy point at their copies, as Unity's Instantiate remaps them.
                var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
                Pair((GameObject)original, cg, map);
                foreach (var c in cg.GetComponentsInChildren<Component>(true).Where(c => c is not Transform)) StandIn.Remap(c, map);
                if (parent != null) cg.transform.SetParent(parent, worldPositionStays);
                foreach (var c in cg.GetComponentsInChildren<Component>(true).Where(c => c is not Transform)) StandIn.Added(c);
            }
            return copy;
        }

        private static void Pair(GameObject from, GameObject to, Dictionary<Object, Object> map)
        {
            map[from] = to;
            for (int i = 0; i < from.components.Count; i++) map[from.components[i]] = to.components[i];
            for (int i = 0; i < from.transform.childCount; i++) Pair(from.transform.GetChild(i).gameObject, to.transform.GetChild(i).gameObject, map);
        }

        public static T FindObjectOfType<T>() where T : Object => StandIn.Live<T>(false).FirstOrDefault();
        public static Object FindObjectOfType(Il2CppSystem.Type type) => StandIn.Live<Object>(false).FirstOrDefault(o => StandIn.Is(o, type));
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => StandIn.Array(StandIn.Live<T>(false));
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type)
            => StandIn.Live<Object>(false).Where(o => StandIn.Is(o, type)).ToArray();
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go?.tag; set => go.tag = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Il2CppSystem.Type type) => go.GetComponent(type);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public Il2CppArrayBase<T> GetComponents<T>() => go.GetComponents<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public Il2CppArrayBase<Component> GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive) => go.GetComponentsInChildren(type, includeInactive);
        public bool CompareTag(string tag) => go != null && go.tag == tag;

        internal override void End()
        {
            // Ending a Transform here ends its whole GameObject, whereas Unity refuses to destroy
            // a Transform component and leaves the object as it is.
            if (this is Transform && go != null && go.Alive) { go.End(); return; }
            StandIn.Ending(this);
            go?.components.Remove(this);
            base.End();
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (go != null && go.activeInHierarchy) StandIn.RunHook(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        internal static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)StandIn.Construct(type);
            StandIn.RunHook(so, "Awake");
            StandIn.RunHook(so, "OnEnable");
            return so;
        }
    }

    // Asks AddComponent to add the named components first, as Unity does.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Always the active scene in this stub, whereas Unity reports the scene the object
        /// actually belongs to.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) StandIn.Activated(this, !was);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh is a new empty Mesh that carries only the type's name, whereas Unity
            // attaches its built-in primitive geometry.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Only spheres and quads get their own collider type here, and every other primitive
            // gets a box; Unity gives capsules and cylinders a CapsuleCollider and planes a
            // MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Quad) go.AddComponent<MeshCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        private void Attach(Component c)
        {
            c.go = this;
            if (c is Transform t)
            {
                if (transform != null)
                {
                    components.Remove(transform);
                    transform.MoveTo(t);
                    StandIn.Kill(transform);
                }
                transform = t;
                components.Insert(0, t);
            }
            else components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Il2CppSystem.Type componentType) => AddComponent(StandIn.ManagedType(componentType));

        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            if (typeof(Transform).IsAssignableFrom(type) && transform is { } old && type.IsInstanceOfType(old)) return old;
            var c = (Component)StandIn.Construct(type);
            Attach(c);
            StandIn.Added(c);
            return c;
        }

        internal Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public Component GetComponent(Il2CppSystem.Type type) => components.FirstOrDefault(c => StandIn.Is(c, type));
        public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }
        public Il2CppArrayBase<T> GetComponents<T>() => StandIn.Array(components.OfType<T>());

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => InChildren(includeInactive).OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => StandIn.Array(InChildren(includeInactive).OfType<T>());
        public Il2CppArrayBase<Component> GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive)
            => StandIn.Array(InChildren(includeInactive).Where(c => StandIn.Is(c, type)));

        // This object's components, then its children's, depth first.
        private IEnumerable<Component> InChildren(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in components.ToList()) yield return c;
            foreach (var child in transform.children.ToList())
                foreach (var c in child.gameObject.InChildren(includeInactive)) yield return c;
        }

        internal override void End()
        {
            if (!Alive) return;
            foreach (var child in transform.children.ToList()) child.gameObject.End();
            transform.SetParent(null);
            foreach (var c in components.ToList().Where(c => c is not Transform)) c.End();
            StandIn.Kill(transform);
            base.End();
        }

        internal override Object Copy()
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, hideFlags = hideFlags, _activeSelf = _activeSelf };
            if (transform is RectTransform) copy.Attach(new RectTransform());
            transform.CopyTo(copy.transform);
            foreach (var c in components.Where(c => c is not Transform))
            {
                var cc = (Component)c.Copy();
                cc.go = copy;
                copy.components.Add(cc);
            }
            foreach (var child in transform.children)
                ((GameObject)child.gameObject.Copy()).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Transform : Component, IEnumerable<Transform>
    {
        public Transform() { }
        public Transform(IntPtr pointer) : base(pointer) { }

        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A root transform reports index 0 here, and SetSiblingIndex below does nothing for it,
        /// while Unity orders root objects among the roots of their scene.
        /// </summary>
        public int GetSiblingIndex() => _parent?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(Math.Clamp(index, 0, _parent.children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool was = go != null && go.activeInHierarchy;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (go != null && was != go.activeInHierarchy) StandIn.Activated(go, !was);
        }
        private static float Div(float a, float b) => b == 0f ? a : a / b;

        // A child by name, or a path of names split by '/'.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.go?.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix => _parent == null ? Local : _parent.localToWorldMatrix * Local;
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        private Matrix4x4 Local => Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);

        /// <summary>The world-axis box around a local box's eight corners (what Unity's bounds report).</summary>
        internal Bounds WorldBounds(Bounds local)
        {
            var m = localToWorldMatrix;
            Vector3 lo = local.min, hi = local.max;
            var b = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
            return b;
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) => rotation = Quaternion.LookRotation(worldPosition - position, worldUp);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

        public IEnumerator<Transform> GetEnumerator() => children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        // Hands this transform's place in the hierarchy to its replacement (Transform -> RectTransform).
        internal void MoveTo(Transform t)
        {
            CopyTo(t);
            if (_parent != null) { int i = _parent.children.IndexOf(this); _parent.children[i] = t; t._parent = _parent; _parent = null; }
            foreach (var c in children) { c._parent = t; t.children.Add(c); }
            children.Clear();
        }

        internal virtual void CopyTo(Transform t)
        {
            t.localPosition = localPosition; t.localRotation = localRotation; t.localScale = localScale;
        }
    }
}
