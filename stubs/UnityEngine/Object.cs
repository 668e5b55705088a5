// Stand-in for Unity's core: objects, GameObjects, components, transforms and the frame loop.
// The example runs the frames (MonoBehaviour.RunFrame), as the engine would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        private bool _destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(Alive(a), Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static Object Alive(Object o) => o is null || o._destroyed ? null : o;

        public override string ToString() => name;

        /// <summary>
        /// Does nothing here, as there are no scene loads; Unity keeps the target alive across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Destruction happens at once here, while Unity defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
                    go.transform.SetParent(null, false);
                    foreach (var c in go.components.ToList()) Destroy(c);
                    GameObject.All.Remove(go);
                    break;
                case Component c:
                    c.gameObject.components.Remove(c);
                    (c as MonoBehaviour)?.Call("OnDestroy");
                    break;
            }
            obj._destroyed = true;
        }

        /// <summary>
        /// Only components on GameObjects are searched and nothing counts as inactive; Unity also
        /// finds other loaded objects and skips inactive ones.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.SelectMany(g => g.components).OfType<T>().ToArray();

        // Clones the hierarchy and its components; references inside the clone point at the clones,
        // and no events, lists or plain objects are shared with the original.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clone = CloneTree(original, map);
            clone.transform.SetParent(parent, false);
            foreach (var c in map.Values.OfType<Component>().Where(c => c is not Transform).ToList())
                foreach (var f in Fields(c.GetType(), typeof(Component)))
                    f.SetValue(c, Remap(f.GetValue(c), map));
            // No Awake is sent to the cloned behaviours here, unlike Unity's Instantiate, which
            // sends it.
            return clone;
        }

        private static GameObject CloneTree(GameObject original, Dictionary<object, object> map)
        {
            // The clone keeps the original's name, whereas Unity appends (Clone).
            var go = new GameObject(original.name) { layer = original.layer };
            map[original] = go;
            map[original.transform] = go.transform;
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localRotation = original.transform.localRotation;
            foreach (var c in original.components.Where(c => c is not Transform))
            {
                var copy = (Component)c.MemberwiseClone();
                copy.gameObject = go;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in original.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        private static IEnumerable<FieldInfo> Fields(Type type, Type stop)
        {
            for (var t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        private static readonly MethodInfo MemberwiseCloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object Remap(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var twin) ? twin : o;
                case string or Delegate: return value;
                case UnityEventBase: return Activator.CreateInstance(value.GetType());
            }
            var type = value.GetType();
            if (type.IsValueType) return value;
            if (map.TryGetValue(value, out var done)) return done;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                for (var i = 0; i < copy.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (var item in list) copy.Add(Remap(item, map));
                return copy;
            }
            var plain = MemberwiseCloneMethod.Invoke(value, null);
            map[value] = plain;
            foreach (var f in Fields(type, null)) f.SetValue(plain, Remap(f.GetValue(plain), map));
            return plain;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();

        public Transform transform { get; }
        public int layer { get; set; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            All.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, since objects have no active state here.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.SelfAndBelow().SelectMany(t => t.gameObject.components).OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;

        /// <summary>
        /// worldPositionStays is ignored and local position and rotation never change; Unity, given
        /// true, recomputes them to keep the world pose.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
        }

        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.children.IndexOf(this);

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == other) return true;
            return false;
        }

        /// <summary>
        /// Only direct children are matched, by exact name; Unity's Find also takes paths separated
        /// by slashes.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        internal IEnumerable<Transform> SelfAndBelow() => children.SelectMany(c => c.SelfAndBelow()).Prepend(this);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        internal void Call(string message)
        {
            if (!Messages.TryGetValue((GetType(), message), out var method))
            {
                for (var t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[(GetType(), message)] = method;
            }
            method?.Invoke(this, null);
        }

        // The host's frame: Update on every live, enabled behaviour, then LateUpdate. An exception is
        // printed and the frame goes on, as Unity logs it.
        public static void RunFrame()
        {
            // Only these two messages run; Start, FixedUpdate and coroutines never do, unlike
            // Unity.
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var b in FindObjectsOfType<MonoBehaviour>())
                {
                    if (b == null || !b.enabled) continue;
                    try { b.Call(message); }
                    catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
                }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent here; Unity's CreateInstance sends both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }
}
