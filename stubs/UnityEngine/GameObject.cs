// Stand-in for UnityEngine (Unity engine): GameObject, Component, Behaviour and the object
// lifecycle (Awake/OnEnable/OnDisable/OnDestroy by reflection, active/inactive hierarchy).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal int m_Layer;
        [NonSerialized] internal string m_Tag = "Untagged";
        [NonSerialized] internal bool m_DontDestroyOnLoad;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, bool _)
        {
            m_Name = name ?? "";
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            Registry.GameObjects.Add(this);
        }

        internal void CheckAlive()
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
        }

        public Transform transform { get { CheckAlive(); return m_Transform; } }
        /// <summary>
        /// layer stores any int as given, while Unity accepts only layers 0 to 31 and logs an error
        /// for other values.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any string is stored here, and null becomes "Untagged", while Unity throws when the tag
        /// is not defined in the project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        /// <summary>
        /// Only the strings are compared, so a tag that is not defined gives false here with
        /// nothing logged, unlike Unity, which logs an error for an undefined tag.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            CheckAlive();
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was == now) return;
            if (now) Lifecycle.Activate(this); else Lifecycle.Deactivate(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            CheckAlive();
            if (componentType == typeof(Transform)) return m_Transform;
            if (componentType == typeof(RectTransform))
            {
                if (!(m_Transform is RectTransform)) StandInReplaceTransform(new RectTransform());
                return m_Transform;
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && req != componentType && GetComponent(req) == null && !req.IsAbstract) AddComponent(req);
            var c = (Component)Cloner.Create(componentType);
            StandInAttach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) Lifecycle.Wake(mb);
            return c;
        }

        internal void StandInAttach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            Registry.Add(c);
        }
        internal void StandInReplaceTransform(Transform t)
        {
            Transform old = m_Transform;
            t.m_GameObject = this;
            t.m_LocalPosition = old.m_LocalPosition; t.m_LocalRotation = old.m_LocalRotation; t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = t;
            t.m_Children.AddRange(old.m_Children);
            foreach (Transform ch in t.m_Children) ch.m_Parent = t;
            old.m_Children.Clear();
            old.m_Destroyed = true;
            m_Components[m_Components.IndexOf(old)] = t;
            m_Transform = t;
        }

        public T GetComponent<T>()
        {
            CheckAlive();
            // Any type argument is accepted here, so a T that is neither a Component nor an
            // interface just finds nothing, while Unity throws an ArgumentException for such a
            // type.
            foreach (Component c in m_Components) if (!c.m_Destroyed && c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            CheckAlive();
            foreach (Component c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            CheckAlive();
            results.Clear();
            foreach (Component c in m_Components) if (!c.m_Destroyed && c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            CheckAlive();
            return FindInChildren<T>(this, includeInactive);
        }
        static T FindInChildren<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return default;
            foreach (Component c in go.m_Components) if (!c.m_Destroyed && c is T t) return t;
            foreach (Transform ch in go.m_Transform.m_Children)
            {
                if (ch.m_GameObject.m_Destroyed) continue;
                T r = FindInChildren<T>(ch.m_GameObject, includeInactive);
                if (r != null) return r;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            CheckAlive();
            results.Clear();
            CollectInChildren(this, includeInactive, results);
        }
        static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components) if (!c.m_Destroyed && c is T t) results.Add(t);
            foreach (Transform ch in go.m_Transform.m_Children)
                if (!ch.m_GameObject.m_Destroyed) CollectInChildren(ch.m_GameObject, includeInactive, results);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            CheckAlive();
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components) if (!c.m_Destroyed && c is T r) return r;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInParent(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            CheckAlive();
            results.Clear();
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components) if (!c.m_Destroyed && c is T r) results.Add(r);
            }
        }

        // ---- find ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string[] parts = name.TrimStart('/').Split('/');
            bool rooted = name.StartsWith("/");
            foreach (GameObject go in Registry.GameObjects.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy || go.m_Name != parts[parts.Length - 1]) continue;
                Transform t = go.m_Transform;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.m_Parent;
                    ok = t != null && t.m_GameObject.m_Name == parts[i];
                }
                if (ok && rooted && t.m_Parent != null) ok = false;
                if (ok) return go;
            }
            return null;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        internal void CheckAlive()
        {
            if (m_Destroyed || m_GameObject == null || m_GameObject.m_Destroyed)
                throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        }
        public GameObject gameObject { get { CheckAlive(); return m_GameObject; } }
        public Transform transform { get { CheckAlive(); return m_GameObject.m_Transform; } }
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && !mb.m_Destroyed && mb.m_Awoken && m_GameObject != null && m_GameObject.activeInHierarchy)
                {
                    if (value) Lifecycle.Enable(mb); else Lifecycle.Disable(mb);
                }
            }
        }
    }

    // Everything that lives: the GameObjects, MonoBehaviours, colliders and bodies the loop and
    // the physics queries walk over.
    internal static class Registry
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        internal static readonly List<Joint> Joints = new List<Joint>();
        internal static readonly List<Camera> Cameras = new List<Camera>();
        internal static readonly List<Object> Others = new List<Object>();

        internal static void Add(Component c)
        {
            if (c is MonoBehaviour mb) Behaviours.Add(mb);
            if (c is Collider col) Colliders.Add(col);
            if (c is Rigidbody rb) Bodies.Add(rb);
            if (c is Joint j) Joints.Add(j);
            if (c is Camera cam) Cameras.Add(cam);
        }
        internal static void Remove(Object o)
        {
            switch (o)
            {
                case GameObject go: GameObjects.Remove(go); break;
                case MonoBehaviour mb: Behaviours.Remove(mb); break;
                case Collider col: Colliders.Remove(col); break;
                case Rigidbody rb: Bodies.Remove(rb); break;
                case Joint j: Joints.Remove(j); break;
                case Camera cam: Cameras.Remove(cam); break;
                default: Others.Remove(o); break;
            }
        }

        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type))
            {
                foreach (GameObject go in GameObjects)
                    if (!go.m_Destroyed && (includeInactive || go.activeInHierarchy)) result.Add(go);
            }
            else if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                foreach (GameObject go in GameObjects)
                {
                    if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                    foreach (Component c in go.m_Components)
                        if (!c.m_Destroyed && type.IsInstanceOfType(c)) result.Add(c);
                }
            }
            if (!typeof(Component).IsAssignableFrom(type) && !typeof(GameObject).IsAssignableFrom(type))
            {
                foreach (Object o in Others)
                    if (!o.m_Destroyed && type.IsInstanceOfType(o)) result.Add(o);
            }
            return result;
        }
    }

    // Unity's messages, found by reflection on each component's type (private ones too), and the
    // activation / destruction rules.
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> s_methods = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, int paramCount = 0)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, name, paramCount), out var m)) return m;
                m = null;
                for (Type t = type; t != null && m == null; t = t.BaseType)
                {
                    foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (mi.Name != name || mi.IsGenericMethodDefinition || mi.GetParameters().Length != paramCount) continue;
                        m = mi; break;
                    }
                }
                s_methods[(type, name, paramCount)] = m;
                return m;
            }
        }

        // Calls a message; exceptions are logged like Unity's console and never propagate.
        internal static bool Call(Object target, string message, object arg = null, bool hasArg = false)
        {
            MethodInfo m = Find(target.GetType(), message, hasArg ? 1 : 0);
            if (m == null) return false;
            try
            {
                object r = m.Invoke(target, hasArg ? new[] { arg } : null);
                if (r is System.Collections.IEnumerator e && target is MonoBehaviour mb && message == "Start") mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            catch (Exception ex) { Debug.LogException(ex); }
            return true;
        }

        internal static bool SendMessage(Object target, string methodName, object value = null)
        {
            if (value != null && Find(target.GetType(), methodName, 1) != null) return Call(target, methodName, value, true);
            if (Find(target.GetType(), methodName, 0) != null) return Call(target, methodName);
            if (Find(target.GetType(), methodName, 1) != null) return Call(target, methodName, value, true);
            return false;
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (mb.m_Destroyed) return;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Call(mb, "Awake");
            }
            if (mb.m_Enabled && !mb.m_Destroyed && !mb.m_OnEnableCalled && mb.m_GameObject.activeInHierarchy) Enable(mb);
        }
        internal static void Enable(MonoBehaviour mb)
        {
            if (mb.m_OnEnableCalled) return;
            mb.m_OnEnableCalled = true;
            Call(mb, "OnEnable");
        }
        internal static void Disable(MonoBehaviour mb)
        {
            if (!mb.m_OnEnableCalled) return;
            mb.m_OnEnableCalled = false;
            Call(mb, "OnDisable");
        }

        // The object just became active in the hierarchy: wake its components and its active children.
        internal static void Activate(GameObject go)
        {
            if (go.m_Destroyed || !go.m_ActiveSelf) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (c is MonoBehaviour mb && !mb.m_Destroyed) Wake(mb);
            }
            foreach (Transform ch in go.m_Transform.m_Children.ToArray())
            {
                if (!go.activeInHierarchy) return;
                Activate(ch.m_GameObject);
            }
        }
        // The object just became inactive in the hierarchy: OnDisable and coroutines stopped.
        internal static void Deactivate(GameObject go, bool root = true)
        {
            if (go.m_Destroyed || (!root && !go.m_ActiveSelf)) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                {
                    Disable(mb);
                    mb.StopAllCoroutines();
                }
            }
            foreach (Transform ch in go.m_Transform.m_Children.ToArray()) Deactivate(ch.m_GameObject, false);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) Deactivate(go);
                    DestroyTree(go);
                    Transform parent = go.m_Transform.m_Parent;
                    if (parent != null) parent.m_Children.Remove(go.m_Transform);
                    go.m_Transform.m_Parent = null;
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb)
                    {
                        Disable(mb);
                        if (mb.m_Awoken) Call(mb, "OnDestroy");
                        mb.StopAllCoroutines();
                        mb.CancelInvoke();
                    }
                    c.m_Destroyed = true;
                    c.m_GameObject?.m_Components.Remove(c);
                    Registry.Remove(c);
                    break;
                default:
                    obj.m_Destroyed = true;
                    Registry.Remove(obj);
                    break;
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                {
                    if (mb.m_Awoken) Call(mb, "OnDestroy");
                    mb.StopAllCoroutines();
                    mb.CancelInvoke();
                }
            }
            foreach (Transform ch in go.m_Transform.m_Children.ToArray()) DestroyTree(ch.m_GameObject);
            foreach (Component c in go.m_Components)
            {
                c.m_Destroyed = true;
                Registry.Remove(c);
            }
            go.m_Destroyed = true;
            Registry.Remove(go);
        }
    }
}
