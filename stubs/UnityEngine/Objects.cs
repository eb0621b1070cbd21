// Stands for Unity's object model (UnityEngine.Object, GameObject, Component, Transform, RectTransform, Behaviour,
// MonoBehaviour, ScriptableObject, UnityEngine.UI.Graphic), its attributes and Debug: only what part 003 calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in plain C#: destroyed objects compare equal to null, and game
    /// objects keep a component list and a child list on their transform. No Awake, OnEnable or
    /// OnDestroy messages are sent.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int _nextInstanceId = 1;
        readonly int _instanceId = _nextInstanceId++;
        internal bool _destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _instanceId;

        static bool IsAlive(Object value) => !ReferenceEquals(value, null) && !value._destroyed;
        public static implicit operator bool(Object value) => IsAlive(value);
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null)) return !IsAlive(b);
            if (ReferenceEquals(b, null)) return !IsAlive(a);
            return false;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override int GetHashCode() => _instanceId;

        /// <summary>
        /// Destroys at once, where Unity's Destroy waits until the end of the frame.
        /// </summary>
        public static void Destroy(Object value) => DestroyImmediate(value);
        public static void DestroyImmediate(Object value)
        {
            if (ReferenceEquals(value, null) || value._destroyed) return;
            value._destroyed = true;
            value.OnDestroyed();
        }
        internal virtual void OnDestroyed() { }

        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject(null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)original.CloneObject(parent);
        /// <summary>
        /// Makes a shallow copy and ignores the parent, so a cloned game object shares its
        /// component list and transform with the original, where Unity copies the whole hierarchy
        /// and puts it under the parent.
        /// </summary>
        internal virtual Object CloneObject(Transform parent)
        {
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField(nameof(_instanceId), BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copy, _nextInstanceId++);
            copy.name = name + "(Clone)";
            return copy;
        }
    }

    public class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();
        bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            // Every game object gets a RectTransform here, where Unity gives a plain Transform.
            transform = new RectTransform();
            Attach(transform);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag, where Unity also sends OnEnable and OnDisable to the behaviours
        /// below.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        void Attach(Component component) { component.gameObject = this; _components.Add(component); }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.name = name;
            Attach(component);
            component.OnAdded();
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var component in _components) if (!component._destroyed && component is T match) return match;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            foreach (var component in gameObject._components) if (!component._destroyed && component is T match) found.Add(match);
            foreach (var child in gameObject.transform._children) Collect(child.gameObject, includeInactive, found);
        }

        internal override void OnDestroyed()
        {
            foreach (var component in _components) component._destroyed = true;
            foreach (var child in transform._children.ToArray()) DestroyImmediate(child.gameObject);
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        /// <summary>Adds the components this one requires, as Unity's RequireComponent does.</summary>
        internal virtual void OnAdded() { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> _children = new List<Transform>();
        public Transform parent { get; private set; }
        /// <summary>
        /// worldPositionStays is ignored, as these transforms hold no positions.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?._children.Remove(this);
            this.parent = parent;
            parent?._children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>The lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin => -Vector2.Scale(sizeDelta, pivot);
        /// <summary>The upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax => offsetMin + sizeDelta;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !_destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object { }

    public sealed class MeshRenderer : Component { public bool enabled { get; set; } = true; }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }

    public enum RuntimeInitializeLoadType { SubsystemRegistration = 4 }

    // The player stand-in finds the static methods that carry this attribute and calls them before the first scene object is made.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    // Writes to standard error, as a player's log would hold it.
    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogWarning(object message) => Console.Error.WriteLine("[Warning] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Exception] " + exception);
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public RectTransform rectTransform => (RectTransform)transform;
    }
}

namespace UnityEngine.EventSystems
{
    // Unity's UI event namespace; part 003 imports it but calls nothing in it.
    internal static class EventSystemsNamespace { }
}

namespace UnityEngine.Scripting
{
    // Unity's scripting namespace; part 003 imports it but calls nothing in it.
    internal static class ScriptingNamespace { }
}

namespace Unity.Profiling
{
    // Unity's profiling namespace; part 003 imports it but calls nothing in it.
    internal static class ProfilingNamespace { }
}
