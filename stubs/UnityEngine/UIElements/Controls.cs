// Stand-in for the Unity engine (UnityEngine.UIElementsModule): the controls the views use.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;

        /// <summary>Whether rich-text tags are read; kept, nothing is drawn.</summary>
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty)
        {
        }

        public Label(string text) => this.text = text;
    }

    /// <summary>A click (ClickEvent reaching the button) raises clicked.</summary>
    public class Button : TextElement
    {
        public Button() : this(null)
        {
        }

        public Button(Action clickEvent)
        {
            focusable = true;
            clicked += clickEvent;
            RegisterCallback<ClickEvent>(_ => clicked?.Invoke());
        }

        public event Action clicked;
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }

        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler)
            {
                return false;
            }
            handler.RegisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType m_Value;

        public string label { get; set; }

        /// <summary>A new value sends a ChangeEvent while the field is in a panel.</summary>
        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(m_Value, value))
                {
                    return;
                }
                TValueType previous = m_Value;
                SetValueWithoutNotify(value);
                if (document != null)
                {
                    SendEvent(new ChangeEvent<TValueType> { previousValue = previous, newValue = m_Value });
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => m_Value = newValue;
    }

    public class TextField : BaseField<string>
    {
        public TextField()
        {
            focusable = true;
            SetValueWithoutNotify(string.Empty);
        }

        public bool isPasswordField { get; set; }

        /// <summary>Typing stops at this length; -1 means no limit.</summary>
        public int maxLength { get; set; } = -1;

        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? string.Empty);

        /// <summary>The selected characters, from cursorIndex to selectIndex; nothing is typed over them here.</summary>
        public void SelectRange(int cursorIndex, int selectionIndex)
        {
            this.cursorIndex = cursorIndex;
            selectIndex = selectionIndex;
        }

        public int cursorIndex { get; private set; }

        public int selectIndex { get; private set; }
    }

    /// <summary>A check box: a click flips the value (and sends the ChangeEvent).</summary>
    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null)
        {
        }

        public Toggle(string label)
        {
            focusable = true;
            this.label = label;
            RegisterCallback<ClickEvent>(_ => value = !value);
        }

        public string text { get; set; }
    }

    /// <summary>A value between lowValue and highValue; values set are kept in that range.</summary>
    public class Slider : BaseField<float>
    {
        public Slider() : this(null)
        {
        }

        public Slider(string label, float start = 0f, float end = 10f)
        {
            focusable = true;
            this.label = label;
            lowValue = start;
            highValue = end;
        }

        public float lowValue { get; set; }

        public float highValue { get; set; }

        public override void SetValueWithoutNotify(float newValue)
        {
            float low = Math.Min(lowValue, highValue);
            float high = Math.Max(lowValue, highValue);
            base.SetValueWithoutNotify(Math.Clamp(newValue, low, high));
        }
    }

    public enum ScrollViewMode
    {
        Vertical,
        Horizontal,
        VerticalAndHorizontal
    }

    /// <summary>Children go into an inner content element; the scroll offset is kept, nothing scrolls on screen.</summary>
    public class ScrollView : VisualElement
    {
        readonly VisualElement m_Content = new VisualElement { name = "unity-content-container" };

        public ScrollView() : this(ScrollViewMode.Vertical)
        {
        }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            AddToHierarchy(m_Content);
        }

        public ScrollViewMode mode { get; set; }

        public override VisualElement contentContainer => m_Content;

        public Vector2 scrollOffset { get; set; }

        /// <summary>Sets the offset to the child's position in the content.</summary>
        public void ScrollTo(VisualElement child)
        {
            if (child == null || !m_Content.Contains(child))
            {
                return;
            }
            Rect content = m_Content.worldBound;
            Rect target = child.worldBound;
            scrollOffset = new Vector2(target.x - content.x, target.y - content.y);
        }
    }

    public class TemplateContainer : VisualElement
    {
    }
}
