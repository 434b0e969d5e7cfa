// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour, Transform, ScriptableObject). Objects keep Unity's destroyed-object null and bool
// semantics; live behaviours are driven by Engine.Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";

        internal virtual bool Alive => !destroyed;
        private static bool Missing(Object value) => value is null || !value.Alive;

        public static implicit operator bool(Object value) => !Missing(value);
        public static bool operator ==(Object left, Object right)
        {
            bool leftMissing = Missing(left), rightMissing = Missing(right);
            return leftMissing || rightMissing ? leftMissing && rightMissing : ReferenceEquals(left, right);
        }
        public static bool operator !=(Object left, Object right) => !(left == right);
        public override bool Equals(object other) => other is Object value ? this == value : other is null && Missing(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// This stub destroys at once. Unity defers Destroy to the end of the current frame, so
        /// there the object still counts as alive until then.
        /// </summary>
        public static void Destroy(Object value) => DestroyImmediate(value);

        public static void DestroyImmediate(Object value)
        {
            if (Missing(value)) return;
            switch (value)
            {
                case GameObject gameObject:
                    foreach (var component in gameObject.components.ToArray()) DestroyImmediate(component);
                    gameObject.destroyed = true;
                    Engine.objects.Remove(gameObject);
                    break;
                case Component component:
                    if (component is MonoBehaviour behaviour && component.gameObject.live) Engine.Send(behaviour, "OnDestroy");
                    component.destroyed = true;
                    component.gameObject.components.Remove(component);
                    break;
                default:
                    value.destroyed = true;
                    break;
            }
        }

        /// <summary>Clones a scene object or a prefab. The clone is live: its behaviours wake.</summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, (Vector3?)position, rotation);

        private static T Instantiate<T>(T original, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (Missing(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject gameObject:
                    return (T)(Object)Engine.Clone(gameObject, gameObject.name + "(Clone)", true, position);
                case Component component:
                    var clone = Engine.Clone(component.gameObject, component.gameObject.name + "(Clone)", true, position);
                    return (T)(Object)clone.components[component.gameObject.components.IndexOf(component)];
                case ScriptableObject asset:
                    // MemberwiseClone is shallow, so the copy shares arrays and lists with the
                    // asset. Unity's Instantiate copies the serialized fields instead.
                    var copy = (T)asset.Copy();
                    copy.name = asset.name + "(Clone)";
                    return copy;
                default:
                    throw new NotSupportedException(original.GetType().Name);
            }
        }

        internal Object Copy() => (Object)MemberwiseClone();
    }

    public sealed class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    /// <summary>Runs scripts in this order; lower runs first.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) => this.order = order;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        internal override bool Alive => !destroyed && gameObject is not null && gameObject.Alive;
        public T GetComponent<T>() => Alive ? gameObject.GetComponent<T>() : throw Missing();
        public T GetComponentInParent<T>() => Alive ? gameObject.GetComponentInParent<T>() : throw Missing();
        private Exception Missing() => new MissingReferenceException("The object of type " + GetType().Name + " has been destroyed but you are still trying to access it.");
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here only stores the flag. Unity also calls OnEnable or OnDisable on the
        /// behaviour.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Like Unity, the routine runs to its first yield at once and resumes once a frame.
            if (routine.MoveNext()) coroutines.Add(routine);
            return new Coroutine();
        }
    }

    public sealed class Coroutine { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// Here forward is stored on its own and does not follow rotation. In Unity it is derived
        /// from rotation, and setting it turns the transform.
        /// </summary>
        public Vector3 forward { get; set; } = new Vector3(0f, 0f, 1f);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool live;
        public Transform transform { get; }
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool live)
        {
            this.name = name;
            this.live = live;
            transform = new Transform { gameObject = this, name = name };
            components.Add(transform);
            if (live) Engine.objects.Add(this);
        }

        public T GetComponent<T>()
        {
            if (destroyed) throw new MissingReferenceException("The object of type GameObject has been destroyed but you are still trying to access it.");
            foreach (var component in components)
                if (component is T found && component.Alive) return found;
            return default;
        }

        /// <summary>The stand-in world has no hierarchy, so the object itself is its only parent.</summary>
        public T GetComponentInParent<T>() => GetComponent<T>();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            if (live && component is MonoBehaviour behaviour) Engine.Send(behaviour, "Awake");
            return component;
        }
    }

    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (cache.TryGetValue((type, message), out var found)) return found;
            for (var current = type; current != null && found == null; current = current.BaseType)
                found = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return cache[(type, message)] = found;
        }
    }
}
