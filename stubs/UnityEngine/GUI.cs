// Stand-in for Unity's immediate-mode GUI. Nothing is rendered: each OnGUI pass records what it
// draws in Engine.Drawn, a button answers true when the host clicked its text, and a named text
// field returns what the host typed into it.
using System;

namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Texture2D background;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public bool wordWrap;
        public bool richText = true;
    }

    public static class GUI
    {
        private static string nextControlName;
        private static int depth;

        internal static void Begin() { nextControlName = null; depth = 0; }

        public static void SetNextControlName(string name) => nextControlName = name;

        internal static string TakeControlName()
        {
            var name = nextControlName;
            nextControlName = null;
            return name;
        }

        internal static void Record(string line)
        {
            // Outside OnGUI this stub throws InvalidOperationException, whereas Unity throws an
            // ArgumentException.
            if (!Engine.inGUI) throw new InvalidOperationException("GUI functions can only be called from OnGUI.");
            Engine.Drawn.Add(new string(' ', depth * 2) + line);
        }

        internal static void Nest(int change) => depth = Math.Max(0, depth + change);
    }

    public static class GUILayout
    {
        /// <summary>
        /// The rect and style are ignored: this stub only records a marker and deepens the nesting,
        /// while Unity lays the area out within screenRect.
        /// </summary>
        public static void BeginArea(Rect screenRect, GUIStyle style) { GUI.Record("[area]"); GUI.Nest(1); }
        public static void EndArea() => GUI.Nest(-1);
        public static void BeginHorizontal() { GUI.Record("[row]"); GUI.Nest(1); }
        public static void EndHorizontal() => GUI.Nest(-1);
        public static void Space(float pixels) => GUI.Record("");

        public static void Label(string text) => Label(text, null);
        public static void Label(string text, GUIStyle style) => GUI.Record(text);

        public static bool Button(string text)
        {
            GUI.Record("[" + text + "]");
            var index = Engine.clicks.IndexOf(text);
            if (index < 0) return false;
            Engine.clicks.RemoveAt(index);
            return true;
        }

        public static string TextField(string text)
        {
            var name = GUI.TakeControlName();
            if (name != null && Engine.typed.TryGetValue(name, out var typed)) { Engine.typed.Remove(name); text = typed; }
            GUI.Record("{" + text + "}");
            return text;
        }
    }
}
