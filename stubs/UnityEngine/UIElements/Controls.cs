// Stand-in for the Unity engine (UnityEngine.UIElementsModule): the controls the views use.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;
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
    }

    public enum ScrollViewMode
    {
        Vertical,
        Horizontal,
        VerticalAndHorizontal
    }

    public class ScrollView : VisualElement
    {
        public ScrollView() : this(ScrollViewMode.Vertical)
        {
        }

        /// <summary>Nothing scrolls here: the mode changes nothing.</summary>
        public ScrollView(ScrollViewMode scrollViewMode)
        {
        }
    }

    public class TemplateContainer : VisualElement
    {
    }
}
