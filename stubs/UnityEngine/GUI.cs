// Stand-in for the Unity engine (UnityEngine.dll): the immediate-mode GUI (GUI, GUILayout, GUIStyle). OnGUI is never called
// here (nothing is drawn), and a control called anyway shows nothing and reports no click.
using System;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            alignment = other.alignment;
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }

        public string name { get; set; } = string.Empty;
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        /// <summary>A style named by a string is the skin's style of that name, as in Unity.</summary>
        public static implicit operator GUIStyle(string str) => GUI.skin.Find(str);
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { name = "label" };
        public GUIStyle box { get; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle button { get; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };

        internal GUIStyle Find(string styleName)
        {
            foreach (GUIStyle style in new[] { label, box, button })
            {
                if (string.Equals(style.name, styleName, StringComparison.OrdinalIgnoreCase))
                {
                    return style;
                }
            }
            return label;
        }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(float height) => this.height = height;

        internal float height { get; }
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Height(float height) => new GUILayoutOption(height);

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
        }

        public static void EndArea()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
        }

        public static bool Button(string text, params GUILayoutOption[] options) => false;

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => value;

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => value;
    }
}
