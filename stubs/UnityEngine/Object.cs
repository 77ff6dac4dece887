// Stand-in of the engine's (Unity's) object model: Object lifetime and null comparison,
// GameObject, Component, Behaviour and MonoBehaviour, Instantiate and the scene's object list.
// Plain behaviour written from the add-ons' calls; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model in memory. An Object is null once destroyed, and a
    /// GameObject holds a component list led by its Transform, with activity inherited down the
    /// hierarchy. Coroutines run on a stack of nested routines and resume once their wait is over.
    /// Instantiate first builds empty copies of a hierarchy, then fills each component's fields by
    /// reflection, pointing references inside the copy to their copies. Destruction, activation and
    /// wake-up calls are handed to the Engine class.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = System.Threading.Interlocked.Increment(ref s_nextId);
        internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_instanceId;
        public override int GetHashCode() => m_instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override string ToString() => $"{name} ({GetType().Name})";

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>Destroyed at the end of the current frame, as the engine does.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored in this stub, while Unity refuses to destroy
        /// an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() => m_destroyed = true;

        /// <summary>Keeps the object's root through the end of a world (Engine.Clear).</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target is GameObject g ? g : (target as Component)?.gameObject;
            // This stub marks the root of whatever object it is given, while Unity acts only on
            // root GameObjects or their components and just logs a warning for a child.
            if (go != null) go.transform.root.gameObject.m_persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, default, default);
        /// <summary>
        /// worldPositionStays is ignored here, so the copy always keeps its local placement under
        /// parent, while Unity keeps the world placement when it is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);

        private static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject g ? g : ((Component)original).gameObject;
            GameObject clone = Cloner.CloneHierarchy(source, parent, placed, position, rotation);
            if (original is GameObject) return clone;
            int index = source.m_components.IndexOf((Component)original);
            return clone.m_components[index];
        }

        /// <summary>The active objects of a type: enabled components on active GameObjects.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var result = new List<T>();
            foreach (var go in Engine.SceneObjects.ToArray())
            {
                if (IsNull(go) || !go.activeInHierarchy) continue;
                if (go is T t) result.Add(t);
                foreach (var c in go.m_components)
                    if (c is T tc && (!(c is Behaviour b) || b.enabled)) result.Add(tc);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) result.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return result.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_persistent;
        private Transform m_transform;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            Engine.SceneObjects.Add(this);
            foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            Engine.OnActiveChanged(this, was);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) Engine.Awaken(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !IsNull(c) && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => m_components.Where(c => !IsNull(c)).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (IsNull(go) || (!includeInactive && !go.activeInHierarchy)) return;
            foreach (var c in go.m_components) if (!IsNull(c) && c is T t) list.Add(t);
            foreach (var child in go.transform.m_children.ToArray()) Collect(child.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null && t.gameObject.activeInHierarchy) return c;
            }
            return default;
        }

        /// <summary>Finds an active object by name.</summary>
        public static GameObject Find(string name) => Engine.SceneObjects.FirstOrDefault(go => !IsNull(go) && go.activeInHierarchy && go.name == name);

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (var child in m_transform.m_children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in m_components.ToArray()) if (c is Behaviour b) Engine.CallOnDestroy(b);
            foreach (var c in m_components) c.m_destroyed = true;
            m_transform.parent?.m_children.Remove(m_transform);
            m_destroyed = true;
            Engine.SceneObjects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name ?? ""; set { if (m_gameObject != null) m_gameObject.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // Destroying a Transform takes its whole GameObject in this stub, while Unity refuses
            // to destroy a Transform component and logs an error.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            if (this is Behaviour b) Engine.CallOnDestroy(b);
            m_destroyed = true;
            gameObject?.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_awoken, m_started;
        /// <summary>
        /// Setting enabled only stores the flag in this stub, while Unity also calls OnEnable or
        /// OnDisable when it changes on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            Engine.Coroutines.Add(co);
            co.Step();
            return co;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        private float m_waitUntil = -1f;
        private Coroutine m_waitFor;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_stack.Push(routine); }

        /// <summary>Runs the routine to its next yield, once its wait is over.</summary>
        internal void Step()
        {
            if (m_done) return;
            if (Object.IsNull(m_owner) || !m_owner.gameObject.activeInHierarchy) { m_done = true; return; }
            if (m_waitUntil >= 0f && Time.time < m_waitUntil) return;
            if (m_waitFor != null && !m_waitFor.m_done) return;
            m_waitUntil = -1f; m_waitFor = null;
            while (m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                if (!top.MoveNext()) { m_stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: m_waitUntil = Time.time + w.m_seconds; return;
                    case Coroutine c: m_waitFor = c; return;
                    case IEnumerator nested: m_stack.Push(nested); continue;
                    default: return;
                }
            }
            m_done = true;
        }
    }

    /// <summary>Copies a GameObject hierarchy as the engine's Instantiate does.</summary>
    internal static class Cloner
    {
        internal static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        private static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly;

        private static bool IsSerialized(FieldInfo f) =>
            !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField)));

        internal static GameObject CloneHierarchy(GameObject source, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            var clone = CreateShell(source, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component src) CopyComponent(src, (Component)pair.Value, map);
            clone.name = source.name + "(Clone)";
            clone.transform.m_parent = null;
            if (parent != null) clone.transform.SetParent(parent, false);
            if (placed) { clone.transform.position = position; clone.transform.rotation = rotation; }
            Engine.ActivateTree(clone);
            return clone;
        }

        private static GameObject CreateShell(GameObject source, Dictionary<Object, Object> map)
        {
            var types = source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes;
            var go = new GameObject(source.name, types) { layer = source.layer };
            go.m_activeSelf = source.m_activeSelf;
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (var c in source.m_components)
            {
                if (c is Transform || Object.IsNull(c)) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = go;
                go.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in source.transform.m_children)
            {
                var childCopy = CreateShell(child.gameObject, map);
                childCopy.transform.m_parent = go.transform;
                go.transform.m_children.Add(childCopy.transform);
            }
            return go;
        }

        private static void CopyComponent(Component src, Component dst, Dictionary<Object, Object> map)
        {
            var seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var f in AllFields(src.GetType()))
            {
                if (f.DeclaringType == typeof(Object) || f.DeclaringType == typeof(Component)) continue;
                if (f.Name == nameof(Transform.m_parent) || f.Name == nameof(Transform.m_children)) continue;
                if (f.Name == nameof(Behaviour.m_awoken) || f.Name == nameof(Behaviour.m_started)) continue;
                bool engine = IsEngineType(f.DeclaringType);
                if (!engine && !IsSerialized(f)) continue;
                f.SetValue(dst, Copy(f.GetValue(src), map, seen, engine));
            }
        }

        /// <summary>Objects inside the copied hierarchy point to their copies; serializable plain
        /// classes, arrays and lists are copied deeply; everything else is shared.</summary>
        private static object Copy(object value, Dictionary<Object, Object> map, Dictionary<object, object> seen, bool engine)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            // The seen table lets two fields that shared one instance share its copy, and a null
            // plain-class field stays null, unlike Unity's serializer, which writes plain classes
            // inline as separate copies and fills a null one with a new instance.
            if (seen.TryGetValue(value, out var done)) return done;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                seen[value] = copy;
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(array.GetValue(i), map, seen, engine), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                seen[value] = list;
                foreach (var item in (IList)value) list.Add(Copy(item, map, seen, engine));
                return list;
            }
            if (engine || !type.IsSerializable || typeof(Delegate).IsAssignableFrom(type)) return value;
            if (type.IsValueType && type.Namespace == "UnityEngine") return value;
            var obj = type.IsValueType ? value : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            if (!type.IsValueType) seen[value] = obj;
            foreach (var f in AllFields(type))
                if (!f.IsStatic) f.SetValue(obj, IsSerialized(f) ? Copy(f.GetValue(value), map, seen, false) : f.GetValue(value));
            return obj;
        }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
