// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject): no engine runs here, so this keeps the hierarchy, wakes
// components the way Unity does, copies hierarchies on Instantiate and destroys objects at the
// end of the frame (see Loop.cs for the frame loop).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Behaviours here receive Awake and OnDestroy, plus the frame messages sent by the loop, but
    /// never OnEnable or OnDisable. Neither SetActive nor the enabled field sends them, while Unity
    /// sends both whenever activation changes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        // Every live object, assets included (Resources.FindObjectsOfTypeAll).
        internal static readonly HashSet<Object> s_live = new HashSet<Object>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static int s_nextId;

        internal readonly int m_instanceId = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;
        public HideFlags hideFlags;

        public Object() { s_live.Add(this); }

        public virtual string name { get => m_name; set => m_name = value; }
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => m_instanceId;

        // Only GameObjects are instantiated here; the copy is placed before its components wake.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Cloner.CopyHierarchy(original);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Wake();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = Cloner.CopyHierarchy(original);
            copy.transform.SetParent(parent, false);
            // This overload never calls Wake, so the copy's behaviours get no Awake and stay out
            // of the frame loop until something such as SetActive(true) wakes them. Unity wakes an
            // active copy at once.
            return copy;
        }

        /// <summary>Destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null && !s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored, so assets are destroyed like scene objects. Unity
        /// refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (obj != null) obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        internal static void ProcessPendingDestroys()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object[] batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object o in batch) DestroyImmediate(o);
            }
        }

        /// <summary>
        /// The body is empty because nothing here loads scenes. In Unity the object is moved to a
        /// scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Live behaviours of T on objects active in the hierarchy, in creation order. Only
        /// the woken behaviours are looked at: every behaviour of an active object has woken.</summary>
        public static T[] FindObjectsOfType<T>() where T : MonoBehaviour
            => Loop.s_behaviours.OfType<T>().Where(b => b.gameObject.activeInHierarchy).OrderBy(b => b.m_instanceId).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        public int layer;

        public Transform transform { get; internal set; }


        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
        }

        // For the cloner: an object with no components yet.
        internal GameObject(string name, bool bare) { this.name = name; }

        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform?.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Deactivating only takes the object's behaviours out of Running, so their coroutines
            // pause and carry on once it is active again. Unity stops all coroutines of behaviours
            // on a GameObject that is deactivated.
            m_activeSelf = value;
            if (value) Wake();
        }

        // Awake for every component not yet woken in this active hierarchy.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray()) c.Awaken();
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.Wake();
        }

        internal Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) && !(transform is RectTransform))
                return transform.BecomeRect();
            Component c = Attach(componentType);
            if (activeInHierarchy) c.Awaken();
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.m_components.OfType<T>());
            for (int i = 0; i < go.transform.childCount; i++)
                Collect(go.transform.GetChild(i).gameObject, includeInactive, found);
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            base.DestroyNow();
            for (int i = transform.childCount - 1; i >= 0; i--)
                transform.GetChild(i).gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray()) c.DestroyNow();
            transform.m_parent?.m_children.Remove(transform);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        // Awake once; a woken MonoBehaviour joins the frame loop.
        internal void Awaken()
        {
            if (m_awoken || m_destroyed) return;
            m_awoken = true;
            if (this is MonoBehaviour mb)
            {
                Loop.s_behaviours.Add(mb);
                Loop.Send(mb, "Awake");
            }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is Transform && !m_gameObject.m_destroyed)
            {
                Debug.LogWarning("Can't destroy Transform component of '" + m_gameObject.name + "'.");
                return;
            }
            m_gameObject.m_components.Remove(this);
            if (this is MonoBehaviour mb)
            {
                Loop.s_behaviours.Remove(mb);
                mb.StopAllCoroutines();
                if (m_awoken) Loop.Send(mb, "OnDestroy");
            }
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();
        [NonSerialized] internal bool m_started;

        /// <summary>Runs to the first yield at once, then on in the frame loop.</summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            co.Advance();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.m_done = true;
            m_coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_coroutines) co.m_done = true;
            m_coroutines.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only constructs the object. Unity's CreateInstance also sends Awake and OnEnable to
        /// the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    /// <summary>
    /// Instantiate's copy: Unity's serialization rules, where public and [SerializeField] fields
    /// are copied, [Serializable] classes, arrays and lists deep, and references into the copied
    /// hierarchy re-pointed at the copies. The stand-in's own UnityEngine components copy every
    /// field that is not [NonSerialized].
    /// </summary>
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>The copy, named "(Clone)", not yet woken.</summary>
        internal static GameObject CopyHierarchy(GameObject source)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyObjects(source, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, pair.Value, from.GetType(), map);
            return copy;
        }

        private static GameObject CopyObjects(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, true) { layer = source.layer };
            if (!source.activeSelf) copy.SetActive(false);
            map[source] = copy;
            foreach (Component c in source.m_components)
            {
                Component cc = copy.Attach(c.GetType());
                if (c is Transform t) copy.transform = t.CopyPoseTo((Transform)cc);
                map[c] = cc;
            }
            for (int i = 0; i < source.transform.childCount; i++)
            {
                GameObject child = CopyObjects(source.transform.GetChild(i).gameObject, map);
                child.transform.m_parent = copy.transform;
                copy.transform.m_children.Add(child.transform);
            }
            return copy;
        }

        private static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    bool own = t.Namespace != null && t.Namespace.StartsWith("UnityEngine");
                    if (own || f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
                }
            return s_fields[type] = list.ToArray();
        }

        private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (FieldInfo f in Fields(type))
            {
                object value = f.GetValue(from);
                if (Copyable(f.FieldType, value)) f.SetValue(to, Copy(value, map, depth));
            }
        }

        private static bool Copyable(Type declared, object value)
        {
            if (value == null) return !declared.IsValueType;
            Type t = value.GetType();
            if (value is string || value is Object || t.IsValueType || t.IsArray || IsList(t)) return true;
            return t.IsSerializable && !(value is Delegate) && !(value is System.Collections.IDictionary);
        }

        private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        private static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum) return value;
            if (depth > 10) return null;
            if (value is Array array)
            {
                Array result = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) result.SetValue(Copy(array.GetValue(i), map, depth + 1), i);
                return result;
            }
            if (IsList(t))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (object item in (System.Collections.IList)value) list.Add(Copy(item, map, depth + 1));
                return list;
            }
            if (t.IsValueType && t.Namespace == "UnityEngine") return value;
            object clone = t.IsValueType ? value
                : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true)
                    : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(value, clone, t, map, depth + 1);
            return clone;
        }
    }
}
