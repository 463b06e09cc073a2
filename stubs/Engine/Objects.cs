// Stand-in for the Unity engine's object model: Object (with "destroyed equals null"), GameObject,
// Component, MonoBehaviour, Transform, ScriptableObject, Application and SceneManager. The frame loop
// that sends Awake, Update, LateUpdate, OnGUI and OnDestroy is in Loop.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool Destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        static bool Alive(Object o) => o is not null && !o.Destroyed;

        public static bool operator ==(Object a, Object b) =>
            Alive(a) || Alive(b) ? ReferenceEquals(a, b) && Alive(a) : true;

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// This stub destroys at once, so the object compares equal to null straight after the
        /// call, whereas Unity delays the actual destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!Alive(target)) return;
            switch (target)
            {
                case GameObject go: go.DestroyAll(); break;
                case Component c: c.gameObject.Remove(c); break;
                default: target.Destroyed = true; break;
            }
        }

        // Nothing here loads another scene, so every object already lives on.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
            All.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour) Loop.Added(behaviour);
            return component;
        }

        public T GetComponent<T>() => _components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();

        internal IEnumerable<Component> Components => _components;

        internal void Remove(Component c)
        {
            if (c.Destroyed) return;
            if (c is MonoBehaviour behaviour) Loop.Removed(behaviour);
            c.Destroyed = true;
            _components.Remove(c);
        }

        internal void DestroyAll()
        {
            foreach (Transform child in transform.Cast<Transform>().ToList()) child.gameObject.DestroyAll();
            foreach (var c in _components.ToList()) Remove(c);
            transform.parent = null;
            Destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found && found is Object o && o != null) return found;
            return default;
        }
    }

    public class Behaviour : Component { }

    public class Renderer : Component { }

    public class MonoBehaviour : Behaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    // Position and rotation against a parent; no scale. Enumerating a transform gives its children.
    public sealed class Transform : Component, IEnumerable
    {
        readonly List<Transform> _children = new();
        Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                _parent?._children.Add(this);
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public static class Application
    {
        public static event Events.UnityAction onBeforeRender;

        internal static void BeforeRender() => onBeforeRender?.Invoke();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        static int _active;

        public static Scene GetActiveScene() => new Scene { buildIndex = _active };

        // Only the scene's number changes: the start builds the world itself.
        public static void LoadScene(int sceneBuildIndex) => _active = sceneBuildIndex;
    }
}
