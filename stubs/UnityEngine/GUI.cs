// Stand-in for the Unity engine (UnityEngine.dll): the immediate-mode GUI (GUI, GUILayout, GUIStyle). The frame loop calls
// OnGUI once a frame; nothing is drawn or laid out: the labels, buttons and toggles of the frame are kept for the host to
// list, and a press the host asks for makes the next pass's button (or toggle) of that text report the click.
using System;
using System.Collections.Generic;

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
        static readonly Queue<string> s_Presses = new Queue<string>();
        static List<(string Kind, string Text, bool On)> s_Drawing = new List<(string, string, bool)>();
        static string s_Press;

        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>The host's view: the labels, buttons and toggles (with their value) the last OnGUI pass drew, in order.</summary>
        public static IReadOnlyList<(string Kind, string Text, bool On)> drawn { get; private set; } = new List<(string, string, bool)>();

        /// <summary>The host's click: in an OnGUI pass of the next frame, the first button or toggle showing this text is pressed.</summary>
        public static void Press(string text) => s_Presses.Enqueue(text);

        public static void Label(Rect position, string text) => Draw("Label", text, false);

        public static void Label(Rect position, string text, GUIStyle style) => Draw("Label", text, false);

        /// <summary>Starts an OnGUI pass; true when it carries a click, after which another pass is due (one pass an event, as in Unity).</summary>
        internal static bool BeginPass()
        {
            s_Drawing = new List<(string, string, bool)>();
            s_Press = s_Presses.Count > 0 ? s_Presses.Dequeue() : null;
            return s_Press != null;
        }

        /// <summary>A press that no control of the pass took is dropped, as a click on nothing.</summary>
        internal static void EndPass()
        {
            drawn = s_Drawing;
            s_Press = null;
        }

        internal static void Draw(string kind, string text, bool on) => s_Drawing.Add((kind, text, on));

        /// <summary>True once when the pending press names this text.</summary>
        internal static bool Pressed(string text)
        {
            if (s_Press == null || s_Press != text)
            {
                return false;
            }
            s_Press = null;
            return true;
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

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Draw("Label", text, false);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Draw("Button", text, false);
            return GUI.Pressed(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            value ^= GUI.Pressed(text);
            GUI.Draw("Toggle", text, value);
            return value;
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, text, options);
    }
}
