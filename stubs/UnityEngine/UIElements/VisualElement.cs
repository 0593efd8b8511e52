// Stand-in for the Unity engine (UnityEngine.UIElementsModule): VisualElement, its hierarchy, classes, inline style,
// focus and scheduler. An element is "in a panel" while its root belongs to an active UIDocument; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates the UI Toolkit element tree. VisualElement keeps its children, class list and
    /// inline style, works out its layout from that style alone, and finds its panel through the
    /// UIDocument set on its root. Panel picks elements under a point and turns screen pixels into
    /// panel units through the document's panel settings, and RuntimePanelUtils maps screen and
    /// camera points into that space. Scheduler holds scheduled actions and weak references to
    /// elements that watch geometry or repaint. Its Tick runs the due actions, then sends
    /// GeometryChangedEvents, then calls generateVisualContent. Focus sits in one static controller
    /// that every Panel returns.
    /// </summary>
    public enum PickingMode
    {
        Position = 0,
        Ignore = 1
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

        /// <summary>Gives the focus up when this element has it.</summary>
        public abstract void Blur();
    }

    /// <summary>The panel of a UIDocument: its root and the focus.</summary>
    public interface IPanel
    {
        VisualElement visualTree { get; }

        FocusController focusController { get; }

        /// <summary>The topmost pickable element whose (plain) layout holds this panel point, or null.</summary>
        VisualElement Pick(Vector2 point);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }

        IVisualElementScheduledItem StartingIn(long delayMs);

        /// <summary>Repeats every intervalMs (0: every frame).</summary>
        IVisualElementScheduledItem Every(long intervalMs);

        /// <summary>Stops for good once stopCondition returns true (checked before each run).</summary>
        IVisualElementScheduledItem Until(Func<bool> stopCondition);

        void Pause();

        void Resume();
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    /// <summary>
    /// Layout here is plain arithmetic on the inline style, not the style sheets: a root fills its panel, a size is
    /// the inline pixels or percent of the parent, else the parent's width (0 for an absolute element) and 0 in height;
    /// left/top place it in its parent. An element not displayed (display: none on it or an ancestor, or in no panel)
    /// has an empty layout.
    /// </summary>
    public class VisualElement : Focusable, IVisualElementScheduler
    {
        /// <summary>
        /// One FocusController serves every panel here, whereas Unity gives each panel its own, so
        /// focusing an element in one UIDocument takes the focus from an element in another.
        /// </summary>
        internal static readonly FocusController s_Focus = new FocusController();

        readonly List<VisualElement> m_Children = new List<VisualElement>();
        readonly List<string> m_Classes = new List<string>();
        readonly InlineStyle m_Style = new InlineStyle();
        Action<MeshGenerationContext> m_GenerateVisualContent;

        /// <summary>Set on the root of a UIDocument.</summary>
        internal UIDocument m_Document;

        /// <summary>The layout last reported by a GeometryChangedEvent.</summary>
        internal Rect m_ReportedLayout;

        /// <summary>Set by MarkDirtyRepaint: generateVisualContent runs at the end of the frame.</summary>
        internal bool m_RepaintPending = true;

        public VisualElement()
        {
            resolvedStyle = new ResolvedStyle(this);
        }

        public string name { get; set; } = string.Empty;

        public object userData { get; set; }

        public string tooltip { get; set; } = string.Empty;

        public PickingMode pickingMode { get; set; } = PickingMode.Position;

        public IStyle style => m_Style;

        public IResolvedStyle resolvedStyle { get; }

        public VisualElement parent { get; private set; }

        /// <summary>Where Add puts children; a ScrollView's is its inner content.</summary>
        public virtual VisualElement contentContainer => this;

        public IEnumerable<VisualElement> Children() => contentContainer.m_Children.ToArray();

        public int childCount => contentContainer.m_Children.Count;

        public VisualElement this[int index] => contentContainer.m_Children[index];

        public int IndexOf(VisualElement element) => contentContainer.m_Children.IndexOf(element);

        public bool enabledSelf { get; private set; } = true;

        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);

        public void SetEnabled(bool value) => enabledSelf = value;

        public void Add(VisualElement child) => contentContainer.InsertChild(contentContainer.m_Children.Count, child);

        public void Insert(int index, VisualElement element) => contentContainer.InsertChild(index, element);

        /// <summary>Adds a child to this element itself, not to its content container.</summary>
        internal void AddToHierarchy(VisualElement child) => InsertChild(m_Children.Count, child);

        void InsertChild(int index, VisualElement child)
        {
            if (child == null)
            {
                throw new ArgumentNullException(nameof(child));
            }
            if (child.parent == this)
            {
                int at = m_Children.IndexOf(child);
                m_Children.RemoveAt(at);
                if (at < index)
                {
                    index--;
                }
            }
            else
            {
                child.RemoveFromHierarchy();
            }
            m_Children.Insert(index, child);
            child.parent = this;
        }

        public void Remove(VisualElement element)
        {
            if (element == null || element.parent != contentContainer)
            {
                throw new ArgumentException("This element is not a child of this element.");
            }
            element.RemoveFromHierarchy();
        }

        public void RemoveAt(int index) => contentContainer.m_Children[index].RemoveFromHierarchy();

        public void RemoveFromHierarchy()
        {
            parent?.m_Children.Remove(this);
            parent = null;
        }

        public void Clear()
        {
            foreach (VisualElement child in contentContainer.m_Children)
            {
                child.parent = null;
            }
            contentContainer.m_Children.Clear();
        }

        /// <summary>True when child is this element's child or a deeper descendant.</summary>
        public bool Contains(VisualElement child)
        {
            for (VisualElement e = child?.parent; e != null; e = e.parent)
            {
                if (e == this)
                {
                    return true;
                }
            }
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : VisualElement
        {
            for (VisualElement e = parent; e != null; e = e.parent)
            {
                if (e is T found)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>Every element under this one, depth first; only the children when deep is false.</summary>
        internal IEnumerable<VisualElement> Descendants(bool deep = true)
        {
            foreach (VisualElement child in m_Children.ToArray())
            {
                yield return child;
                if (deep)
                {
                    foreach (VisualElement below in child.Descendants())
                    {
                        yield return below;
                    }
                }
            }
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

        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));

        public bool ClassListContains(string cls) => m_Classes.Contains(cls);

        internal override CallbackEventHandler parentHandler => parent;

        internal override void Registered(Type eventType)
        {
            if (eventType == typeof(GeometryChangedEvent))
            {
                Scheduler.WatchGeometry(this);
            }
        }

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

        /// <summary>The panel this element is in, or null.</summary>
        public IPanel panel => document?.m_Panel;

        public override FocusController focusController => document != null ? s_Focus : null;

        public override void Focus()
        {
            if (focusable && enabledInHierarchy && document != null)
            {
                // A change of focus here sends no events, whereas Unity dispatches FocusOutEvent,
                // BlurEvent, FocusInEvent and FocusEvent when the focus moves.
                s_Focus.focusedElement = this;
            }
        }

        public override void Blur()
        {
            if (s_Focus.focusedElement == this)
            {
                // Likewise no BlurEvent or FocusOutEvent is sent here, unlike Unity.
                s_Focus.focusedElement = null;
            }
        }

        /// <summary>In a panel, with no display: none on it or its ancestors.</summary>
        internal bool displayed
        {
            get
            {
                for (VisualElement e = this; e != null; e = e.parent)
                {
                    if (e.style.display.keyword == StyleKeyword.Undefined && e.style.display.value == DisplayStyle.None)
                    {
                        return false;
                    }
                }
                return document != null;
            }
        }

        /// <summary>Position in the parent and size (see the class summary).</summary>
        public Rect layout
        {
            get
            {
                if (!displayed)
                {
                    return new Rect(0f, 0f, 0f, 0f);
                }
                if (parent == null)
                {
                    Vector2 size = ((Panel)document.m_Panel).size;
                    return new Rect(0f, 0f, size.x, size.y);
                }
                Rect outer = parent.layout;
                bool absolute = m_Style.position.keyword == StyleKeyword.Undefined && m_Style.position.value == Position.Absolute;
                float width = Clamp(Resolve(m_Style.width, outer.width, absolute ? 0f : outer.width), m_Style.minWidth, m_Style.maxWidth, outer.width);
                float height = Clamp(Resolve(m_Style.height, outer.height, 0f), m_Style.minHeight, m_Style.maxHeight, outer.height);
                float x = Resolve(m_Style.left, outer.width, float.NaN);
                if (float.IsNaN(x))
                {
                    float right = Resolve(m_Style.right, outer.width, float.NaN);
                    x = absolute && !float.IsNaN(right) ? outer.width - right - width : 0f;
                }
                float y = Resolve(m_Style.top, outer.height, float.NaN);
                if (float.IsNaN(y))
                {
                    float bottom = Resolve(m_Style.bottom, outer.height, float.NaN);
                    y = absolute && !float.IsNaN(bottom) ? outer.height - bottom - height : 0f;
                }
                return new Rect(x, y, width, height);
            }
        }

        static float Resolve(StyleLength length, float parentSize, float fallback)
        {
            if (length.keyword != StyleKeyword.Undefined)
            {
                return fallback;
            }
            return length.value.unit == LengthUnit.Percent ? parentSize * length.value.value / 100f : length.value.value;
        }

        static float Clamp(float size, StyleLength min, StyleLength max, float parentSize)
        {
            float high = Resolve(max, parentSize, float.NaN);
            if (!float.IsNaN(high) && size > high)
            {
                size = high;
            }
            float low = Resolve(min, parentSize, float.NaN);
            if (!float.IsNaN(low) && size < low)
            {
                size = low;
            }
            return size;
        }

        /// <summary>The layout in panel coordinates.</summary>
        public Rect worldBound
        {
            get
            {
                Rect own = layout;
                float x = own.x;
                float y = own.y;
                // Only the layout positions of the ancestors are summed. Transforms and a
                // ScrollView's scrollOffset leave the bound unchanged here, whereas in Unity they
                // move it.
                for (VisualElement e = parent; e != null; e = e.parent)
                {
                    Rect rect = e.layout;
                    x += rect.x;
                    y += rect.y;
                }
                return new Rect(x, y, own.width, own.height);
            }
        }

        /// <summary>The layout's size at the element's own origin.</summary>
        public Rect contentRect
        {
            get
            {
                Rect own = layout;
                return new Rect(0f, 0f, own.width, own.height);
            }
        }

        public Vector2 WorldToLocal(Vector2 p)
        {
            Rect bound = worldBound;
            return new Vector2(p.x - bound.x, p.y - bound.y);
        }

        public Vector2 LocalToWorld(Vector2 p)
        {
            Rect bound = worldBound;
            return new Vector2(p.x + bound.x, p.y + bound.y);
        }

        /// <summary>Called when the element is repainted, at the end of a frame after MarkDirtyRepaint; nothing is drawn.</summary>
        public Action<MeshGenerationContext> generateVisualContent
        {
            get => m_GenerateVisualContent;
            set
            {
                m_GenerateVisualContent = value;
                if (value != null)
                {
                    Scheduler.WatchRepaint(this);
                }
            }
        }

        public void MarkDirtyRepaint() => m_RepaintPending = true;

        /// <summary>Scheduled actions run in the frame loop while the element is in a panel.</summary>
        public IVisualElementScheduler schedule => this;

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent) => Scheduler.Add(this, timerUpdateEvent);
    }

    sealed class Panel : IPanel
    {
        readonly UIDocument m_Document;

        internal Panel(UIDocument document) => m_Document = document;

        public VisualElement visualTree => m_Document.rootVisualElement;

        public FocusController focusController => VisualElement.s_Focus;

        public VisualElement Pick(Vector2 point) => visualTree != null ? Pick(visualTree, point) : null;

        /// <summary>Later siblings are over earlier ones and children over their parent; an element with pickingMode
        /// Ignore is not picked itself but its children can be.</summary>
        static VisualElement Pick(VisualElement element, Vector2 point)
        {
            if (!element.displayed || element.resolvedStyle.visibility == Visibility.Hidden)
            {
                return null;
            }
            List<VisualElement> children = new List<VisualElement>(element.Descendants(false));
            for (int i = children.Count - 1; i >= 0; i--)
            {
                VisualElement picked = Pick(children[i], point);
                if (picked != null)
                {
                    return picked;
                }
            }
            return element.pickingMode == PickingMode.Position && element.worldBound.Contains(point) ? element : null;
        }

        /// <summary>Screen pixels per panel unit.</summary>
        internal float scale => m_Document.panelSettings != null ? m_Document.panelSettings.ScaleFor(Screen.width, Screen.height) : 1f;

        /// <summary>The screen in panel units.</summary>
        internal Vector2 size
        {
            get
            {
                float s = scale;
                return new Vector2(Screen.width / s, Screen.height / s);
            }
        }
    }

    public static class RuntimePanelUtils
    {
        /// <summary>A screen position with its origin at the top left (already flipped) to panel coordinates.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            float scale = panel is Panel p ? p.scale : 1f;
            return new Vector2(screenPosition.x / scale, screenPosition.y / scale);
        }

        /// <summary>A world point seen by the camera to panel coordinates (the screen's y is flipped).</summary>
        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            Vector3 screen = camera.WorldToScreenPoint(worldPosition);
            return ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
        }
    }

    public static class UQueryExtensions
    {
        /// <summary>The first element of type T, this one or a descendant (depth first), with this name and class when given.</summary>
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (Matches<T>(e, name, className))
            {
                return (T)e;
            }
            foreach (VisualElement element in e.Descendants())
            {
                if (Matches<T>(element, name, className))
                {
                    return (T)element;
                }
            }
            return null;
        }

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Q<VisualElement>(name, className);

        static bool Matches<T>(VisualElement element, string name, string className) =>
            element is T && (name == null || element.name == name) && (className == null || element.ClassListContains(className));
    }

    /// <summary>The panels' scheduler; PlayerLoop runs it once a frame.</summary>
    internal static class Scheduler
    {
        static readonly List<Item> s_Items = new List<Item>();
        static readonly List<WeakReference<VisualElement>> s_Geometry = new List<WeakReference<VisualElement>>();
        static readonly List<WeakReference<VisualElement>> s_Repaint = new List<WeakReference<VisualElement>>();

        static long Now => (long)(Time.realtimeSinceStartupAsDouble * 1000.0);

        internal static IVisualElementScheduledItem Add(VisualElement element, Action action)
        {
            Item item = new Item(element, action) { m_Next = Now };
            s_Items.Add(item);
            return item;
        }

        internal static void WatchGeometry(VisualElement element) => Watch(s_Geometry, element);

        internal static void WatchRepaint(VisualElement element) => Watch(s_Repaint, element);

        static void Watch(List<WeakReference<VisualElement>> list, VisualElement element)
        {
            foreach (WeakReference<VisualElement> reference in list)
            {
                if (reference.TryGetTarget(out VisualElement known) && known == element)
                {
                    return;
                }
            }
            list.Add(new WeakReference<VisualElement>(element));
        }

        /// <summary>Scheduled items, then a GeometryChangedEvent to each watched element whose layout changed, then repaints.</summary>
        internal static void Tick()
        {
            long now = Now;
            foreach (Item item in s_Items.ToArray())
            {
                if (!item.m_Active || now < item.m_Next || item.element.document == null)
                {
                    continue;
                }
                if (item.m_Until != null && Stop(item))
                {
                    s_Items.Remove(item);
                    continue;
                }
                if (item.m_Repeat)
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
            foreach (VisualElement element in Alive(s_Geometry))
            {
                Rect now2 = element.layout;
                if (element.document != null && now2 != element.m_ReportedLayout)
                {
                    Rect old = element.m_ReportedLayout;
                    element.m_ReportedLayout = now2;
                    element.SendEvent(new GeometryChangedEvent { oldRect = old, newRect = now2 });
                }
            }
            foreach (VisualElement element in Alive(s_Repaint))
            {
                if (element.m_RepaintPending && element.generateVisualContent != null && element.displayed)
                {
                    element.m_RepaintPending = false;
                    try
                    {
                        element.generateVisualContent(new MeshGenerationContext(element));
                    }
                    catch (Exception error)
                    {
                        Debug.LogException(error);
                    }
                }
            }
        }

        static bool Stop(Item item)
        {
            try
            {
                return item.m_Until();
            }
            catch (Exception error)
            {
                Debug.LogException(error);
                return true;
            }
        }

        static List<VisualElement> Alive(List<WeakReference<VisualElement>> list)
        {
            List<VisualElement> alive = new List<VisualElement>();
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].TryGetTarget(out VisualElement element))
                {
                    alive.Insert(0, element);
                }
                else
                {
                    list.RemoveAt(i);
                }
            }
            return alive;
        }

        sealed class Item : IVisualElementScheduledItem
        {
            internal readonly Action m_Action;
            internal long m_Next;
            internal long m_Interval;
            internal bool m_Repeat;
            internal bool m_Active = true;
            internal Func<bool> m_Until;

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
                m_Interval = Math.Max(0, intervalMs);
                m_Repeat = true;
                return this;
            }

            public IVisualElementScheduledItem Until(Func<bool> stopCondition)
            {
                m_Until = stopCondition;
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
