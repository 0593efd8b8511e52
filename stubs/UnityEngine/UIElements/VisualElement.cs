// Stand-in for the Unity engine (UnityEngine.UIElementsModule): VisualElement, its hierarchy, classes, inline style,
// focus and scheduler. An element is "in a panel" while its root belongs to an active UIDocument; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle
    {
        Flex = 0,
        None = 1
    }

    public enum Visibility
    {
        Visible = 0,
        Hidden = 1
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public StyleEnum(T v) => value = v;

        public T value { get; set; }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public struct StyleColor
    {
        public StyleColor(Color v) => value = v;

        public Color value { get; set; }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    /// <summary>The inline style, kept as plain values.</summary>
    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleColor backgroundColor { get; set; }
    }

    public class FocusController
    {
        public Focusable focusedElement { get; internal set; }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }

        public abstract FocusController focusController { get; }

        /// <summary>Takes the focus when focusable, enabled and in a panel.</summary>
        public abstract void Focus();
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }

        IVisualElementScheduledItem StartingIn(long delayMs);

        IVisualElementScheduledItem Every(long intervalMs);

        void Pause();

        void Resume();
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public class VisualElement : Focusable, IVisualElementScheduler
    {
        static readonly FocusController s_Focus = new FocusController();

        readonly List<VisualElement> m_Children = new List<VisualElement>();
        readonly List<string> m_Classes = new List<string>();
        readonly InlineStyle m_Style = new InlineStyle();

        /// <summary>Set on the root of a UIDocument.</summary>
        internal UIDocument m_Document;

        public string name { get; set; } = string.Empty;

        public object userData { get; set; }

        public IStyle style => m_Style;

        public VisualElement parent { get; private set; }

        public IEnumerable<VisualElement> Children() => m_Children.ToArray();

        public bool enabledSelf { get; private set; } = true;

        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);

        public void SetEnabled(bool value) => enabledSelf = value;

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            m_Children.Add(child);
        }

        public void RemoveFromHierarchy()
        {
            parent?.m_Children.Remove(this);
            parent = null;
        }

        public void Clear()
        {
            foreach (VisualElement child in m_Children)
            {
                child.parent = null;
            }
            m_Children.Clear();
        }

        /// <summary>Moves the element last among its siblings, over the others.</summary>
        public void BringToFront()
        {
            if (parent != null)
            {
                parent.m_Children.Remove(this);
                parent.m_Children.Add(this);
            }
        }

        public void AddToClassList(string className)
        {
            if (!m_Classes.Contains(className))
            {
                m_Classes.Add(className);
            }
        }

        public void RemoveFromClassList(string className) => m_Classes.Remove(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
            {
                AddToClassList(className);
            }
            else
            {
                RemoveFromClassList(className);
            }
        }

        internal override CallbackEventHandler parentHandler => parent;

        /// <summary>The active UIDocument whose root holds this element, or null when it is in no panel.</summary>
        internal UIDocument document
        {
            get
            {
                VisualElement root = this;
                while (root.parent != null)
                {
                    root = root.parent;
                }
                return root.m_Document != null && root.m_Document.isActiveAndEnabled && root.m_Document.rootVisualElement == root ? root.m_Document : null;
            }
        }

        public override FocusController focusController => document != null ? s_Focus : null;

        public override void Focus()
        {
            if (focusable && enabledInHierarchy && document != null)
            {
                s_Focus.focusedElement = this;
            }
        }

        /// <summary>Scheduled actions run in the frame loop while the element is in a panel.</summary>
        public IVisualElementScheduler schedule => this;

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent) => Scheduler.Add(this, timerUpdateEvent);

        sealed class InlineStyle : IStyle
        {
            public StyleEnum<DisplayStyle> display { get; set; }
            public StyleEnum<Visibility> visibility { get; set; }
            public StyleColor backgroundColor { get; set; }
        }
    }

    public static class UQueryExtensions
    {
        /// <summary>The first element of type T, this one or a descendant (depth first), with this name when given.</summary>
        public static T Q<T>(this VisualElement e, string name = null) where T : VisualElement
        {
            if (e is T match && (name == null || e.name == name))
            {
                return match;
            }
            foreach (VisualElement child in e.Children())
            {
                T found = child.Q<T>(name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    /// <summary>The panels' scheduler; PlayerLoop runs it once a frame.</summary>
    internal static class Scheduler
    {
        static readonly List<Item> s_Items = new List<Item>();

        static long Now => (long)(Time.realtimeSinceStartupAsDouble * 1000.0);

        internal static IVisualElementScheduledItem Add(VisualElement element, Action action)
        {
            Item item = new Item(element, action) { m_Next = Now };
            s_Items.Add(item);
            return item;
        }

        internal static void Tick()
        {
            long now = Now;
            foreach (Item item in s_Items.ToArray())
            {
                if (!item.m_Active || now < item.m_Next || item.element.document == null)
                {
                    continue;
                }
                if (item.m_Interval > 0)
                {
                    item.m_Next = now + item.m_Interval;
                }
                else
                {
                    s_Items.Remove(item);
                }
                try
                {
                    item.m_Action();
                }
                catch (Exception error)
                {
                    Debug.LogException(error);
                }
            }
        }

        sealed class Item : IVisualElementScheduledItem
        {
            internal readonly Action m_Action;
            internal long m_Next;
            internal long m_Interval;
            internal bool m_Active = true;

            public Item(VisualElement element, Action action)
            {
                this.element = element;
                m_Action = action;
            }

            public VisualElement element { get; }

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                m_Next = Now + delayMs;
                return this;
            }

            public IVisualElementScheduledItem Every(long intervalMs)
            {
                m_Interval = intervalMs;
                return this;
            }

            public void Pause() => m_Active = false;

            public void Resume()
            {
                m_Active = true;
                if (!s_Items.Contains(this))
                {
                    s_Items.Add(this);
                }
            }
        }
    }
}
