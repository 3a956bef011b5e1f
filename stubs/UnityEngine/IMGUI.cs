// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIStyleState) (Unity engine): what OnGUI draws is collected as text.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public TextAnchor alignment = TextAnchor.UpperLeft;
        public int fontSize;
        public bool wordWrap;
        public bool richText = true;
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter, normal = { textColor = Color.white } };
    }

    /// <summary>IMGUI: each GUI.Box/GUI.Label call of the frame's OnGUI pass adds its text to FrameText.</summary>
    public static class GUI
    {
        /// <summary>What GUI.Box/GUI.Label drew in the last OnGUI pass (cleared at the start of each pass).</summary>
        public static List<string> FrameText { get; } = new List<string>();
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Box(Rect position, string text, GUIStyle style) => Draw(text);
        static void Draw(string text) { if (!string.IsNullOrEmpty(text)) FrameText.Add(text); }
    }
}
