/*
 * Stand-in for the Unity engine's object model, written for this plugin: objects that compare
 * equal to null once destroyed, game objects with components and a transform hierarchy,
 * Instantiate that copies a whole hierarchy with its serialized fields, and the Awake / Start /
 * Update / OnDestroy lifecycle driven by EngineLoop. Prefabs are assets: they get no lifecycle
 * calls and are never found by FindObjectsByType.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: InternalsVisibleTo("assembly_valheim")]
[assembly: InternalsVisibleTo("BepInEx")]

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in plain C#: destroyed objects compare equal to null, each
    /// GameObject holds its Transform as first component, Instantiate rebuilds a hierarchy and
    /// copies its serialized fields through Cloner, and Awake and OnDestroy are routed through
    /// EngineLoop. Objects made while EngineLoop.BuildingAssets is set count as prefabs and get no
    /// lifecycle calls. Unlike Unity, nothing in this code calls OnEnable or OnDisable.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = Interlocked.Increment(ref s_nextId);
        [SerializeField] private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        public int GetInstanceID() => m_instanceId;

        public override string ToString() => $"{name} ({GetType().Name})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_instanceId;

        internal static bool IsNull(Object o) => o is null || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static T Instantiate<T>(T original) where T : Object =>
            (T)Cloner.Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, position, rotation, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, position, rotation, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)Cloner.Clone(original, parent, null, null, instantiateInWorldSpace);

        /// <summary>Destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            EngineLoop.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component c) c.DestroyComponent();
            else obj.m_destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
        }

        /// <summary>
        /// Only components are gathered, so FindObjectsByType&lt;GameObject&gt; gives an empty
        /// array here, whereas Unity returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var result = new List<T>();
            foreach (var go in GameObject.SceneObjects())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.ComponentsSnapshot())
                    if (c is T t && !IsNull(c)) result.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) result.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return result.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object =>
            FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();

        internal Object ShallowCopy() => (Object)MemberwiseClone();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the instance; Unity's CreateInstance also calls Awake and OnEnable on
        /// the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        private static readonly object s_lock = new object();
        private static readonly List<GameObject> s_all = new List<GameObject>();

        private readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        internal bool m_asset;
        internal bool m_dontDestroyOnLoad;

        /// <summary>
        /// Any string is accepted here; Unity throws when a tag is set that is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// No range check here; Unity only accepts layers 0 to 31.
        /// </summary>
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            m_asset = EngineLoop.BuildingAssets;
            AddComponentInternal(new Transform());
            lock (s_lock) s_all.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        internal GameObject(string name, bool asset, bool active) : this(name)
        {
            m_asset = asset;
            m_activeSelf = active;
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (var t = transform; t != null; t = t.parent)
                    if (!t.gameObject.m_activeSelf) return false;
                return true;
            }
        }

        /// <summary>True for prefabs and anything under them: those never get lifecycle calls.</summary>
        public bool isAsset
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (t.gameObject.m_asset) return true;
                return false;
            }
        }

        internal static List<GameObject> SceneObjects()
        {
            lock (s_lock) return s_all.Where(g => !g.m_destroyed && !g.isAsset).ToList();
        }

        internal List<Component> ComponentsSnapshot()
        {
            lock (m_components) return new List<Component>(m_components);
        }

        /// <summary>
        /// Activating only runs Awake on components that have not had it; unlike Unity, neither
        /// activating nor deactivating calls OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            if (value) EngineLoop.AwakeHierarchy(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            AddComponentInternal(c);
            if (activeInHierarchy && !isAsset) EngineLoop.Awaken(c);
            return c;
        }

        internal void AddComponentInternal(Component c)
        {
            c.m_gameObject = this;
            lock (m_components) m_components.Add(c);
        }

        internal void RemoveComponentInternal(Component c)
        {
            lock (m_components) m_components.Remove(c);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in ComponentsSnapshot())
                if (type.IsInstanceOfType(c) && !IsNull(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() => ComponentsSnapshot().Where(c => c is T && !IsNull(c)).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var go in Walk(includeInactive))
            {
                var c = go.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (var go in Walk(includeInactive)) list.AddRange(go.GetComponents<T>());
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }

        /// <summary>This object and its descendants, depth first; inactive branches only when asked.</summary>
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            var stack = new Stack<Transform>();
            stack.Push(transform);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (IsNull(t)) continue;
                if (!includeInactive && !t.gameObject.m_activeSelf) continue;
                yield return t.gameObject;
                var kids = t.ChildrenSnapshot();
                for (int i = kids.Count - 1; i >= 0; i--) stack.Push(kids[i]);
            }
        }

        internal void DestroyHierarchy()
        {
            if (m_destroyed) return;
            foreach (var child in transform.ChildrenSnapshot()) child.gameObject.DestroyHierarchy();
            foreach (var c in ComponentsSnapshot())
                if (!(c is Transform)) c.DestroyComponent();
            transform.SetParent(null, false);
            transform.m_destroyed = true;
            m_destroyed = true;
            lock (s_lock) s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_started;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name ?? ""; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public bool CompareTag(string t) => tag == t;

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            if (m_awoken) EngineLoop.Invoke(this, "OnDestroy");
            EngineLoop.StopCoroutinesOf(this);
            m_gameObject?.RemoveComponentInternal(this);
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_enabled = true;
        /// <summary>
        /// Setting this only flips the flag; in Unity it also calls OnEnable or OnDisable on an
        /// active object.
        /// </summary>
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isActiveAndEnabled => m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Starts even on an inactive object; Unity refuses there, logs an error and starts
        /// nothing.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    /// <summary>
    /// Copies objects the way Instantiate does: the whole hierarchy with every component, fields
    /// that are public or [SerializeField] (and not [NonSerialized]) copied, references into the
    /// copied hierarchy pointed at the copies, [Serializable] data deep-copied, other object
    /// references shared. Awake runs on the copy once it is placed.
    /// </summary>
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        public static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldSpace)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                // A non-GameObject original is copied member by member, so reference-type fields
                // such as lists stay shared with the original, whereas Unity's Instantiate copies
                // a ScriptableObject's serialized data.
                var copy = original.ShallowCopy();
                typeof(Object).GetField("m_instanceId", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(copy, NextId());
                copy.m_destroyed = false;
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CopyObjects(sourceGo, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, (Component)pair.Value, map);
            root.name = sourceGo.name + "(Clone)";

            var t = root.transform;
            var st = sourceGo.transform;
            if (parent != null)
            {
                if (position.HasValue)
                {
                    t.SetParent(parent, false);
                    t.position = position.Value;
                    t.rotation = rotation ?? Quaternion.identity;
                }
                else if (worldSpace)
                {
                    t.SetParent(parent, false);
                    t.position = st.position;
                    t.rotation = st.rotation;
                }
                else
                {
                    t.SetParent(parent, false);
                }
            }
            else
            {
                t.localPosition = position ?? st.position;
                t.localRotation = rotation ?? st.rotation;
            }
            EngineLoop.AwakeHierarchy(root);
            if (original is Component oc) return map[oc];
            return root;
        }

        private static int NextId() => new Object().GetInstanceID();

        private static GameObject CopyObjects(GameObject src, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(src.name, false, src.activeSelf) { tag = src.tag, layer = src.layer };
            map[src] = copy;
            map[src.transform] = copy.transform;
            copy.transform.localPosition = src.transform.localPosition;
            copy.transform.localRotation = src.transform.localRotation;
            copy.transform.localScale = src.transform.localScale;
            foreach (var c in src.ComponentsSnapshot())
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.AddComponentInternal(cc);
                map[c] = cc;
            }
            foreach (var child in src.transform.ChildrenSnapshot())
            {
                var childCopy = CopyObjects(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out var cached)) return cached;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsNotSerialized || f.IsInitOnly) continue;
                        if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                        if (!IsSerializableType(f.FieldType)) continue;
                        list.Add(f);
                    }
                }
                return s_fields[type] = list.ToArray();
            }
        }

        private static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (t.IsValueType) return t.Namespace == "UnityEngine" || t.IsSerializable;
            return t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface;
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _:
                    return value;
                case Array arr:
                {
                    var copy = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length);
                    for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map, depth + 1), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType:
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copy.Add(CopyValue(item, map, depth + 1));
                    return copy;
                }
            }
            var type = value.GetType();
            if (type.IsValueType || depth > 8) return value;
            var clone = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            foreach (var f in SerializedFields(type))
                f.SetValue(clone, CopyValue(f.GetValue(value), map, depth + 1));
            return clone;
        }
    }
}
