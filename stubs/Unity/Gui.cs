// Stand-in for the Unity engine's immediate-mode GUI (IMGUI module) and for what the screen shows.
// Nothing is drawn: each frame keeps the texts it drew (IMGUI, then the uGUI canvases), and the
// screen is printed as one "[ekran]" line when it changes. Clicks and typing come from the example.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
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
        static readonly List<Part> drawn = new List<Part>();
        static readonly List<string> clicks = new List<string>(), pendingClicks = new List<string>();
        static string typed, pendingTyped;
        static List<string> shown = new List<string>();
        internal static Rect? area;

        /// <summary>Clicks the GUI button with this text on the next frame.</summary>
        internal static void Click(string text) { lock (pendingClicks) pendingClicks.Add(text); }
        /// <summary>Types this text into the GUI text field on the next frame.</summary>
        internal static void Type(string text) { lock (pendingClicks) pendingTyped = text; }
        /// <summary>What the last frame showed: one entry a backdrop with its texts, or a lone text.</summary>
        internal static IReadOnlyList<string> Shown => shown;

        // A backdrop (a drawn texture) and the texts drawn inside it, or one text drawn on nothing.
        sealed class Part
        {
            public Rect? At;
            public bool Red;
            public readonly List<string> Texts = new List<string>();
        }

        internal static void BeginFrame()
        {
            drawn.Clear();
            clicks.Clear();
            area = null;
            lock (pendingClicks)
            {
                clicks.AddRange(pendingClicks); pendingClicks.Clear();
                typed = pendingTyped; pendingTyped = null;
            }
        }

        /// <summary>
        /// The frame's screen as text, printed on one "[ekran]" line when it differs from the
        /// frame before: IMGUI parts in drawing order, then the uGUI canvases. Parts are set apart
        /// by " ‖ ", the texts of one part by " | ".
        /// </summary>
        internal static void EndFrame()
        {
            // A red backdrop is how the screen tells a warning apart; the text says so.
            var now = drawn.Where(p => p.Texts.Count > 0).Select(p => (p.Red ? "(uyarı) " : "") + Join(p.Texts)).ToList();
            now.AddRange(Canvases());
            foreach (var c in clicks) Console.WriteLine("[giriş] ekranda bu düğme yok: " + c);
            if (typed != null) Console.WriteLine("[giriş] ekranda yazı alanı yok: " + typed);
            clicks.Clear(); typed = null;
            if (now.SequenceEqual(shown)) return;
            shown = now;
            Console.WriteLine("[ekran] " + (now.Count == 0 ? "(boş)" : string.Join(" ‖ ", now)));
        }

        // Texts stacked on one another (a title drawn thrice for its colours) read once.
        static string Join(List<string> texts) =>
            string.Join(" | ", texts.Where((t, i) => i == 0 || t != texts[i - 1]));

        // Each active canvas from its root down, in child order as uGUI draws it. A plate (an
        // Image) gathers the texts under it; an Image holding nothing but one Image is a bar,
        // shown ten cells long, filled by the inner one's share of its width.
        static IEnumerable<string> Canvases()
        {
            var parts = new List<List<string>>();
            void Walk(Transform t, List<string> plate)
            {
                if (!t.gameObject.activeSelf) return;
                var image = t.GetComponent<UnityEngine.UI.Image>();
                bool hasImage = image != null && image.enabled;
                if (hasImage && t.childCount == 1 && t.GetChild(0).gameObject.activeSelf
                    && t.GetChild(0).GetComponent<UnityEngine.UI.Image>() is UnityEngine.UI.Image fill && fill.enabled
                    && t.GetChild(0).GetComponent<TMP_Text>() == null)
                {
                    var whole = (t as RectTransform)?.sizeDelta.x ?? 0f;
                    var share = whole <= 0f ? 0f : Math.Clamp(((t.GetChild(0) as RectTransform)?.sizeDelta.x ?? 0f) / whole, 0f, 1f);
                    var cells = (int)Math.Ceiling(share * 10 - 1e-4);
                    Add(plate, "[" + new string('█', cells) + new string('░', 10 - cells) + "]");
                    return;
                }
                if (hasImage && plate == null) parts.Add(plate = new List<string>());
                var text = t.GetComponent<TextMeshProUGUI>();
                if (text != null && text.enabled && !string.IsNullOrEmpty(text.text))
                    Add(plate, Regex.Replace(text.text, "<[^>]*>", "").Replace("\n", " | "));
                for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), plate);
            }
            void Add(List<string> plate, string text) { if (plate != null) plate.Add(text); else parts.Add(new List<string> { text }); }
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.InstanceID))
                if (c.isActiveAndEnabled && c.transform.parent?.GetComponentInParent<Canvas>() == null)
                    Walk(c.transform, null);
            return parts.Where(p => p.Count > 0).Select(Join);
        }

        public static void Label(Rect position, string text, GUIStyle style) => Put(position, text);
        public static void DrawTexture(Rect position, Texture image)
        {
            var tint = (image as Texture2D)?.Tint ?? default;
            drawn.Add(new Part { At = position, Red = tint.r > 0.3f && tint.r > 2 * tint.g && tint.r > 2 * tint.b });
        }

        // A text joins the last backdrop drawn under its middle; otherwise it stands alone.
        internal static void Put(Rect? position, string text)
        {
            var at = position ?? area;
            var part = at is Rect r ? drawn.LastOrDefault(p => p.At is Rect b
                && r.x + r.width / 2 >= b.x && r.x + r.width / 2 <= b.x + b.width
                && r.y + r.height / 2 >= b.y && r.y + r.height / 2 <= b.y + b.height) : null;
            if (part == null) drawn.Add(part = new Part());
            part.Texts.Add(text);
        }

        internal static bool Clicked(string text) => clicks.Remove(text);
        internal static string Typed() { var t = typed; typed = null; return t; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void BeginArea(Rect screenRect) => GUI.area = screenRect;
        public static void EndArea() => GUI.area = null;
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Put(null, text);
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Put(null, "[" + text + "]");
            return GUI.Clicked(text);
        }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            var typed = GUI.Typed();
            if (typed != null) text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            GUI.Put(null, "[" + text + "_]");
            return text;
        }
    }
}
