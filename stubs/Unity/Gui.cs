// Stand-in for the Unity engine's immediate-mode GUI (IMGUI module). Nothing is drawn: each frame
// keeps the texts it drew, and the screen is printed as "[ekran]" lines when it changes. Clicks
// and typing come from Screen input handed in by the example.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState { public Color textColor { get; set; } }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            richText = other.richText; normal.textColor = other.normal.textColor;
        }
        public int fontSize { get; set; } = 13;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; } = new GUIStyleState();
        // Plainly from the text's length: half the font size a character.
        public Vector2 CalcSize(GUIContent content) =>
            new Vector2((content.text ?? "").Length * fontSize * 0.5f, fontSize * 1.3f);
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUISkin { public GUIStyle label { get; } = new GUIStyle(); }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        internal static readonly List<string> drawn = new List<string>();
        static readonly List<string> clicks = new List<string>(), pendingClicks = new List<string>();
        static string typed, pendingTyped;
        static List<string> shown = new List<string>();

        /// <summary>Clicks the GUI button with this text on the next frame.</summary>
        public static void Click(string text) { lock (pendingClicks) pendingClicks.Add(text); }
        /// <summary>Types this text into the GUI text field on the next frame.</summary>
        public static void Type(string text) { lock (pendingClicks) pendingTyped = text; }
        /// <summary>What the last frame showed, line by line.</summary>
        public static IReadOnlyList<string> Shown => shown;

        internal static void BeginFrame()
        {
            drawn.Clear();
            clicks.Clear();
            lock (pendingClicks)
            {
                clicks.AddRange(pendingClicks); pendingClicks.Clear();
                typed = pendingTyped; pendingTyped = null;
            }
        }

        internal static void EndFrame()
        {
            var now = drawn.ToList();
            foreach (var t in Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.InstanceID))
                if (t.isActiveAndEnabled && t.GetComponentInParent<Canvas>() is Canvas c && c.isActiveAndEnabled && !string.IsNullOrEmpty(t.text))
                    now.Add(t.text.Replace("<b>", "").Replace("</b>", "").Replace("\n", " | "));
            for (int i = now.Count - 1; i > 0; i--) if (now[i] == now[i - 1]) now.RemoveAt(i);
            if (now.SequenceEqual(shown)) return;
            shown = now;
            Console.WriteLine(now.Count == 0 ? "[ekran] (boş)" : string.Join(Environment.NewLine, now.Select(l => "[ekran] " + l)));
        }

        public static void Label(Rect position, string text, GUIStyle style) => drawn.Add(text);
        public static void DrawTexture(Rect position, Texture image) { }

        internal static bool Clicked(string text) => clicks.Remove(text);
        internal static string Typed() { var t = typed; typed = null; return t; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.drawn.Add(text);
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.drawn.Add("[" + text + "]");
            return GUI.Clicked(text);
        }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            var typed = GUI.Typed();
            if (typed != null) text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            GUI.drawn.Add("[" + text + "_]");
            return text;
        }
    }
}
