// Stand-in for the Unity player loop: the host (a test or the example) creates prefabs, steps
// frames, presses keys and clicks GUI buttons here, and the engine calls the behaviours' messages
// (Awake, FixedUpdate, Update, LateUpdate, OnGUI, OnDestroy) as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> wasDown = new HashSet<KeyCode>();
        internal static readonly List<string> clicks = new List<string>();
        internal static readonly Dictionary<string, string> typed = new Dictionary<string, string>();
        internal static bool inGUI;

        /// <summary>What the last OnGUI pass drew, one line per label, button or field.</summary>
        public static List<string> Drawn { get; private set; } = new List<string>();

        /// <summary>A prefab: configured first, never woken or stepped, cloned by Instantiate.</summary>
        public static GameObject Prefab(string name) => new GameObject(name, false);

        /// <summary>Copies a prefab into another prefab, as mods do when they clone game prefabs.</summary>
        public static GameObject ClonePrefab(GameObject original, string name) => Clone(original, name, false, null);

        /// <summary>Presses a key for the next frame; it is also held during that frame.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);
        public static void Hold(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }

        /// <summary>The next OnGUI pass answers true for the first button drawn with this text.</summary>
        public static void Click(string buttonText) => clicks.Add(buttonText);

        /// <summary>The next OnGUI pass gives this text to the field drawn under this control name.</summary>
        public static void Type(string controlName, string text) => typed[controlName] = text;

        public static void Step(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            try
            {
                Each("FixedUpdate");
                Each("Update");
                foreach (var behaviour in Behaviours().ToArray())
                    for (var i = 0; i < behaviour.coroutines.Count; i++)
                        if (behaviour && !behaviour.coroutines[i].MoveNext()) behaviour.coroutines.RemoveAt(i--);
                Each("LateUpdate");
                Drawn = new List<string>();
                GUI.Begin();
                inGUI = true;
                try { Each("OnGUI"); }
                finally { inGUI = false; }
                clicks.Clear();
                typed.Clear();
            }
            finally
            {
                wasDown.Clear();
                wasDown.UnionWith(pressed);
                wasDown.UnionWith(held);
                pressed.Clear();
                Input.mouseScrollDelta = Vector2.zero;
            }
        }

        public static void Steps(int count, float deltaTime = 0.02f)
        {
            for (var i = 0; i < count; i++) Step(deltaTime);
        }

        /// <summary>Destroys every live object and clears input and cursor state. Time keeps running.</summary>
        public static void Reset()
        {
            foreach (var gameObject in objects.ToArray()) Object.Destroy(gameObject);
            objects.Clear();
            pressed.Clear(); held.Clear(); wasDown.Clear(); clicks.Clear(); typed.Clear();
            Drawn = new List<string>();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>Every live component of type T in the scene.</summary>
        public static IEnumerable<T> FindAll<T>() where T : class =>
            objects.ToArray().Where(o => o).SelectMany(o => o.components.ToArray()).Where(c => c).OfType<T>();

        private static IEnumerable<MonoBehaviour> Behaviours() => FindAll<MonoBehaviour>()
            .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0);

        private static void Each(string message)
        {
            foreach (var behaviour in Behaviours().ToArray())
                if (behaviour && behaviour.enabled) Send(behaviour, message);
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            var method = Messages.Find(behaviour.GetType(), message);
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException exception) { ExceptionDispatchInfo.Capture(exception.InnerException).Throw(); }
        }

        /// <summary>
        /// A new component that gets what Unity serialises: public fields and properties, with
        /// lists and arrays copied. Dictionaries, delegates and private state start fresh.
        /// </summary>
        private static Component Serialize(Component original)
        {
            var copy = (Component)Activator.CreateInstance(original.GetType(), true);
            for (var type = original.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsPublic && !field.Name.StartsWith("<") || field.IsInitOnly) continue;
                    var value = field.GetValue(original);
                    if (value is Delegate || value is IDictionary) continue;
                    if (value is Array array) value = array.Clone();
                    else if (value is IList list) value = Activator.CreateInstance(value.GetType(), list);
                    field.SetValue(copy, value);
                }
            return copy;
        }

        internal static GameObject Clone(GameObject original, string name, bool live, Vector3? position)
        {
            var clone = new GameObject(name, false) { layer = original.layer };
            clone.transform.position = position ?? original.transform.position;
            clone.transform.forward = original.transform.forward;
            clone.components.Clear();
            clone.components.Add(clone.transform);
            var map = new Dictionary<Object, Object> { [original] = clone, [original.transform] = clone.transform };
            foreach (var component in original.components.Skip(1))
            {
                var copy = Serialize(component);
                copy.gameObject = clone;
                copy.name = name;
                map[component] = copy;
                clone.components.Add(copy);
            }
            // References to the original object and its own components point at the copies, as in
            // Unity's serialised clone.
            foreach (var copy in clone.components.Skip(1))
                for (var type = copy.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(copy) is Object value && map.TryGetValue(value, out var mapped))
                            field.SetValue(copy, mapped);
            if (!live) return clone;
            clone.live = true;
            objects.Add(clone);
            foreach (var behaviour in clone.components.OfType<MonoBehaviour>()
                         .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToArray())
                if (behaviour) Send(behaviour, "Awake");
            return clone;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }

        internal static void Advance(float delta)
        {
            frameCount++;
            deltaTime = delta;
            fixedDeltaTime = delta;
            time += delta;
            unscaledTime += delta;
            realtimeSinceStartup += delta;
        }

    }
}
