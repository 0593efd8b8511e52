// Stand-in for the Unity Input System package (UnityEngine.InputSystem): the keyboard and the mouse, fed by the host.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        Space, Enter, Tab, Backspace, Escape, Delete,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        NumpadEnter,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>A key or a mouse button: down or up, and the frames it went down and up.</summary>
    public class ButtonControl
    {
        internal bool m_Down;
        internal int m_PressedFrame = -1;
        internal int m_ReleasedFrame = -1;

        public virtual bool isPressed => m_Down;

        public virtual bool wasPressedThisFrame => m_Down && m_PressedFrame == Time.frameCount;

        public virtual bool wasReleasedThisFrame => !m_Down && m_ReleasedFrame == Time.frameCount;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) => keyCode = key;

        public Key keyCode { get; }
    }

    /// <summary>Either of two keys (the left and right Shift or Ctrl).</summary>
    sealed class EitherKeyControl : KeyControl
    {
        readonly KeyControl m_Left;
        readonly KeyControl m_Right;

        internal EitherKeyControl(KeyControl left, KeyControl right) : base(left.keyCode)
        {
            m_Left = left;
            m_Right = right;
        }

        public override bool isPressed => m_Left.isPressed || m_Right.isPressed;

        public override bool wasPressedThisFrame => m_Left.wasPressedThisFrame || m_Right.wasPressedThisFrame;

        public override bool wasReleasedThisFrame => !isPressed && (m_Left.wasReleasedThisFrame || m_Right.wasReleasedThisFrame);
    }

    public sealed class Vector2Control
    {
        internal Vector2 m_Value;

        public Vector2 ReadValue() => m_Value;
    }

    public sealed class Keyboard
    {
        readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        Keyboard()
        {
            foreach (Key key in Enum.GetValues<Key>())
            {
                if (key != Key.None)
                {
                    m_Keys[key] = new KeyControl(key);
                }
            }
            shiftKey = new EitherKeyControl(this[Key.LeftShift], this[Key.RightShift]);
            ctrlKey = new EitherKeyControl(this[Key.LeftCtrl], this[Key.RightCtrl]);
        }

        /// <summary>The one keyboard of the player; never null here.</summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => m_Keys[key];

        public KeyControl shiftKey { get; }
        public KeyControl ctrlKey { get; }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl cKey => this[Key.C];
        public KeyControl gKey => this[Key.G];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl sKey => this[Key.S];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f12Key => this[Key.F12];
    }

    public sealed class Mouse
    {
        Mouse()
        {
        }

        /// <summary>The one mouse of the player; never null here.</summary>
        public static Mouse current { get; } = new Mouse();

        /// <summary>In screen pixels, origin at the bottom left.</summary>
        public Vector2Control position { get; } = new Vector2Control();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
    }

    /// <summary>
    /// Feeding API for the host, called between frames: Press(keys) or Press(KeyCode) and Click(button) are queued and
    /// each goes down on a frame of its own and up on the next; MoveMouse sets the pointer at once.
    /// </summary>
    public static class InputState
    {
        static readonly Queue<ButtonControl[]> s_Queue = new Queue<ButtonControl[]>();
        static readonly List<ButtonControl> s_Down = new List<ButtonControl>();

        /// <summary>Holds these keys down together (a chord such as LeftCtrl and L) for one frame, then releases them.</summary>
        public static void Press(params Key[] keys)
        {
            List<ButtonControl> controls = new List<ButtonControl>();
            foreach (Key key in keys)
            {
                if (key != Key.None)
                {
                    controls.Add(Keyboard.current[key]);
                }
            }
            if (controls.Count > 0)
            {
                s_Queue.Enqueue(controls.ToArray());
            }
        }

        /// <summary>Press for the key of a KeyCode (Return is Enter, Alpha1 is Digit1...); false when no key matches.</summary>
        public static bool Press(KeyCode keyCode)
        {
            Key key = KeyOf(keyCode);
            if (key == Key.None)
            {
                return false;
            }
            Press(key);
            return true;
        }

        public static Key KeyOf(KeyCode keyCode)
        {
            switch (keyCode)
            {
                case KeyCode.Return:
                    return Key.Enter;
                case KeyCode.KeypadEnter:
                    return Key.NumpadEnter;
                case >= KeyCode.Alpha0 and <= KeyCode.Alpha9:
                    return keyCode == KeyCode.Alpha0 ? Key.Digit0 : Key.Digit1 + (keyCode - KeyCode.Alpha1);
                default:
                    return Enum.TryParse(keyCode.ToString(), out Key key) ? key : Key.None;
            }
        }

        /// <summary>Mouse button 0 (left), 1 (right) or 2 (middle): down for one frame, then up.</summary>
        public static void Click(int button = 0)
        {
            Mouse mouse = Mouse.current;
            s_Queue.Enqueue(new[] { button == 1 ? mouse.rightButton : button == 2 ? mouse.middleButton : mouse.leftButton });
        }

        /// <summary>The pointer's screen position in pixels, origin at the bottom left.</summary>
        public static void MoveMouse(Vector2 position) => Mouse.current.position.m_Value = position;

        /// <summary>At the start of each frame: what went down last frame goes up, else the next queued press goes down.</summary>
        internal static void NextFrame()
        {
            int frame = Time.frameCount;
            if (s_Down.Count > 0)
            {
                foreach (ButtonControl control in s_Down)
                {
                    control.m_Down = false;
                    control.m_ReleasedFrame = frame;
                }
                s_Down.Clear();
                return;
            }
            if (s_Queue.Count > 0)
            {
                foreach (ButtonControl control in s_Queue.Dequeue())
                {
                    control.m_Down = true;
                    control.m_PressedFrame = frame;
                    s_Down.Add(control);
                }
            }
        }
    }
}
