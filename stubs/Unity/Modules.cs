// Stand-in for the Unity engine's smaller modules the mod uses: uGUI (UnityEngine.UI and the
// RectTransform), TextMeshPro (TMPro), the Input System, the navigation mesh (UnityEngine.AI),
// SceneManagement and Rendering. Plain values; the flat level is walkable everywhere.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// Gives null when the object's transform is a plain Transform; Unity gives a UI
        /// component's object a RectTransform, so there it is never null.
        /// </summary>
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : UnityEngine.Object
    {
        readonly string characters;
        /// <summary>A font that holds the given characters; null holds every character.</summary>
        public TMP_FontAsset(string name, string characters) { this.name = name; this.characters = characters; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }
        public bool HasCharacters(string text, out List<char> missing)
        {
            missing = characters == null ? new List<char>() : text.Where(c => characters.IndexOf(c) < 0).Distinct().ToList();
            return missing.Count == 0;
        }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; } = new TMP_FontAsset("Varsayilan", null);
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        // Plainly from the longest line's length: half the font size a character.
        public float preferredWidth =>
            (text ?? "").Replace("<b>", "").Replace("</b>", "").Split('\n').Max(l => l.Length) * fontSize * 0.5f;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, Space, Enter, Escape, Tab, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        readonly List<Key> pending = new List<Key>();
        /// <summary>
        /// Never null here, and keys are pressed only through Press; Unity's Keyboard.current is
        /// null while no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        Keyboard() { EngineLoop.FrameStart += NextFrame; }

        public KeyControl this[Key key] { get { if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl(); return k; } }

        /// <summary>Presses the key on the next frame.</summary>
        internal void Press(Key key) { lock (pending) pending.Add(key); }

        void NextFrame()
        {
            foreach (var k in keys.Values) k.wasPressedThisFrame = false;
            lock (pending) { foreach (var k in pending) this[k].wasPressedThisFrame = true; pending.Clear(); }
        }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The flat level is walkable everywhere: the point itself, on the floor.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is ignored and the hit is the point dropped straight to y 0; Unity searches
            // a baked mesh for its nearest point within maxDistance.
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
            return Math.Abs(sourcePosition.y) <= maxDistance;
        }

        public static bool CalculatePath(Vector3 source, Vector3 target, int areaMask, NavMeshPath path)
        {
            // Always a straight, complete two-corner path that ignores obstacles and areaMask;
            // Unity follows the baked mesh and can give a partial or invalid path.
            path.corners = new[] { source, target };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
