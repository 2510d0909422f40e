// Stand-in for UnityEngine (Unity engine): Object (null semantics of destroyed objects, names,
// instance ids, Destroy, Instantiate with Unity's copy rules, Find*), ScriptableObject, the
// serialisation attributes and Unity's exception types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        static int s_nextId;
        [NonSerialized] internal int m_InstanceID;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal string m_Name = "";
        [NonSerialized] HideFlags m_HideFlags;

        public Object() { m_InstanceID = -2 * (++s_nextId); }

        public string name
        {
            get
            {
                if (this is Component c && c.m_GameObject != null) return c.m_GameObject.m_Name;
                return m_Name;
            }
            set
            {
                if (this is Component c && c.m_GameObject != null) c.m_GameObject.m_Name = value;
                else m_Name = value;
            }
        }
        public HideFlags hideFlags { get => m_HideFlags; set => m_HideFlags = value; }
        public int GetInstanceID() => m_InstanceID;

        static bool IsNull(Object o) => (object)o == null || o.m_Destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public override bool Equals(object other)
        {
            if (other == null) return IsNull(this);
            return other is Object o && this == o;
        }
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        // ---- destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            StandInLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so an asset is destroyed like any other
        /// object, unlike Unity, which refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            Lifecycle.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (go != null) go.m_Transform.root.m_GameObject.m_DontDestroyOnLoad = true;
        }

        // ---- instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);

        // ---- find ----
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Registry.FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) list.Add((T)o);
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return list.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { Registry.Others.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.SendMessage(so, "Awake");
            Lifecycle.SendMessage(so, "OnEnable");
            return so;
        }
    }

    // ---- attributes ----
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        /// <summary>
        /// This stub has only the one-type constructor, so m_Type1 and m_Type2 always stay null,
        /// unlike Unity, which also has constructors taking two or three required component types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    // ---- exceptions ----
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }
    /// <summary>
    /// This stub has only the parameterless constructor, unlike Unity, whose
    /// MissingComponentException can also be given a message.
    /// </summary>
    public class MissingComponentException : Exception
    {
    }

    // Copies objects the way Instantiate does: a GameObject tree with its components' serialised
    // fields, references inside the tree remapped to the copies, [Serializable] classes, arrays and
    // lists deep-copied.
    internal static class Cloner
    {
        static readonly Assembly s_engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if ((object)original == null || original.m_Destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneTree(go, parent, worldStays, position, rotation, out _);
            if (original is Component comp)
            {
                CloneTree(comp.m_GameObject, parent, worldStays, position, rotation, out var map);
                return map[comp];
            }
            // Plain assets (materials, meshes, scriptable objects): a field-wise copy.
            Object copy;
            if (original is Material mat) copy = new Material(mat);
            else if (original.GetType().Assembly == s_engine)
            {
                copy = (Object)MemberwiseCopy(original);
            }
            else
            {
                copy = (Object)Create(original.GetType());
                var map = new Dictionary<Object, Object> { [original] = copy };
                CopyFields(original, copy, map, 0);
            }
            copy.m_InstanceID = new Object().m_InstanceID;
            copy.m_Destroyed = false;
            copy.m_Name = original.m_Name + "(Clone)";
            return copy;
        }

        static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static object MemberwiseCopy(object o) => s_memberwise.Invoke(o, null);

        static GameObject CloneTree(GameObject original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyObject(original, map, pairs);
            root.m_Name = original.m_Name + "(Clone)";
            // fields after every object exists, so references inside the tree can be remapped
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map, 0);

            Transform rt = root.m_Transform, ot = original.m_Transform;
            if (position.HasValue)
            {
                rt.StandInSetParentQuiet(parent);
                rt.position = position.Value;
                rt.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent == null || worldStays)
            {
                Vector3 p = ot.position; Quaternion r = ot.rotation; Vector3 s = ot.lossyScale;
                rt.StandInSetParentQuiet(parent);
                rt.position = p; rt.rotation = r;
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                rt.localScale = new Vector3(ps.x != 0f ? s.x / ps.x : s.x, ps.y != 0f ? s.y / ps.y : s.y, ps.z != 0f ? s.z / ps.z : s.z);
            }
            else
            {
                rt.StandInSetParentQuiet(parent);
            }
            if (root.activeInHierarchy) Lifecycle.Activate(root);
            return root;
        }

        static GameObject CopyObject(GameObject original, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var copy = new GameObject(original.m_Name, false);
            copy.m_ActiveSelf = original.m_ActiveSelf;
            copy.m_Layer = original.m_Layer;
            copy.m_Tag = original.m_Tag;
            copy.hideFlags = original.hideFlags;
            map[original] = copy;
            foreach (Component c in original.m_Components)
            {
                if (c.m_Destroyed) continue;
                Component cc;
                if (c is Transform)
                {
                    if (c.GetType() != copy.m_Transform.GetType()) copy.StandInReplaceTransform((Transform)Create(c.GetType()));
                    cc = copy.m_Transform;
                }
                else
                {
                    cc = (Component)Create(c.GetType());
                    copy.StandInAttach(cc);
                }
                map[c] = cc;
                pairs.Add(new KeyValuePair<Component, Component>(c, cc));
            }
            foreach (Transform child in original.m_Transform.m_Children.ToArray())
            {
                if (child.m_Destroyed || child.m_GameObject.m_Destroyed) continue;
                GameObject cg = CopyObject(child.m_GameObject, map, pairs);
                cg.m_Transform.StandInSetParentQuiet(copy.m_Transform, false);
            }
            return copy;
        }

        internal static object Create(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null) return ctor.Invoke(null);
            return FormatterServices.GetUninitializedObject(t);
        }

        // The fields Unity would serialise for this type: on the engine's own types every instance
        // field that is not [NonSerialized]; on others public or [SerializeField] fields that are
        // neither static, readonly, const nor [NonSerialized].
        static FieldInfo[] FieldsOf(Type t)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(t, out var arr)) return arr;
                var list = new List<FieldInfo>();
                for (Type k = t; k != null && k != typeof(object); k = k.BaseType)
                {
                    bool engine = k.Assembly == s_engine;
                    foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral) continue;
                        if (engine) { list.Add(f); continue; }
                        if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && f.GetCustomAttribute<SerializeReference>() == null) continue;
                        if (!Serializable(f.FieldType, 0)) continue;
                        list.Add(f);
                    }
                }
                arr = list.ToArray();
                s_fields[t] = arr;
                return arr;
            }
        }

        static bool Serializable(Type t, int depth)
        {
            if (depth > 3) return false;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType(), depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0], depth + 1);
            if (t.Assembly == s_engine) return t.IsValueType || t.IsSerializable;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsGenericTypeDefinition) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return t.IsSerializable;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            bool engine = from.GetType().Assembly == s_engine;
            foreach (FieldInfo f in FieldsOf(from.GetType()))
            {
                object v = f.GetValue(from);
                f.SetValue(to, engine ? CopyEngineValue(v, map, depth) : CopyValue(v, map, depth));
            }
        }

        // Values of the engine's own components: object references remapped, arrays and lists of
        // references copied, everything else shared (it is immutable or an asset).
        static object CopyEngineValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
            {
                var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyEngineValue(a.GetValue(i), map, depth), i);
                return na;
            }
            if (v is Array va) return va.Clone();
            Type t = v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) nl.Add(CopyEngineValue(e, map, depth));
                return nl;
            }
            if (v is IDictionary d && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var nd = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in d) nd[e.Key] = CopyEngineValue(e.Value, map, depth);
                return nd;
            }
            if (v is System.Collections.Generic.HashSet<string> hs) return new HashSet<string>(hs);
            return v;
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (depth > 10) return null;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) nl.Add(CopyValue(e, map, depth + 1));
                return nl;
            }
            if (t.Assembly == s_engine) return t.IsValueType ? v : CopyEngineValue(v, map, depth);
            if (!Serializable(t, 0)) return v;
            object copy = Create(t);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}
