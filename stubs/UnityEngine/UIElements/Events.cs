// Stand-in for the Unity engine (UnityEngine.UIElementsModule): UI events and their dispatch, trickling down from
// the root to the target, then bubbling back up the parent chain.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown
    {
        NoTrickleDown = 0,
        TrickleDown = 1
    }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase
    {
        public IEventHandler target { get; set; }

        public IEventHandler currentTarget { get; internal set; }

        public bool isPropagationStopped { get; private set; }

        public void StopPropagation() => isPropagationStopped = true;

        /// <summary>False for the events that only reach their target's callbacks after trickling down.</summary>
        internal virtual bool bubbles => true;
    }

    /// <summary>Positions are in panel coordinates; button 0 is the left one.</summary>
    public abstract class PointerEventBase : EventBase
    {
        public int pointerId { get; set; }

        public int button { get; set; }

        public Vector3 position { get; set; }
    }

    public sealed class ClickEvent : PointerEventBase
    {
        public int clickCount { get; set; } = 1;
    }

    public sealed class PointerDownEvent : PointerEventBase
    {
        public int clickCount { get; set; } = 1;
    }

    public sealed class PointerUpEvent : PointerEventBase
    {
    }

    public sealed class PointerMoveEvent : PointerEventBase
    {
    }

    public sealed class PointerEnterEvent : PointerEventBase
    {
        internal override bool bubbles => false;
    }

    public sealed class PointerLeaveEvent : PointerEventBase
    {
        internal override bool bubbles => false;
    }

    /// <summary>Sent to the element that held a pointer capture when it loses it.</summary>
    public sealed class PointerCaptureOutEvent : EventBase
    {
        public int pointerId { get; set; }

        internal override bool bubbles => false;
    }

    /// <summary>delta.y above 0 scrolls down (towards the user).</summary>
    public sealed class WheelEvent : EventBase
    {
        public Vector3 delta { get; set; }

        public Vector2 mousePosition { get; set; }
    }

    public sealed class KeyDownEvent : EventBase
    {
        public KeyCode keyCode { get; set; }
    }

    public sealed class ChangeEvent<T> : EventBase
    {
        public T previousValue { get; set; }

        public T newValue { get; set; }
    }

    /// <summary>Sent once a frame to an element whose layout changed.</summary>
    public sealed class GeometryChangedEvent : EventBase
    {
        public Rect oldRect { get; set; }

        public Rect newRect { get; set; }

        internal override bool bubbles => false;
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        readonly List<(Type Type, Delegate Callback, TrickleDown Phase)> m_Callbacks = new List<(Type, Delegate, TrickleDown)>();

        internal abstract CallbackEventHandler parentHandler { get; }

        /// <summary>A callback already registered for this event and phase is not added twice.</summary>
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            if (!m_Callbacks.Contains((typeof(TEventType), callback, useTrickleDown)))
            {
                m_Callbacks.Add((typeof(TEventType), callback, useTrickleDown));
                Registered(typeof(TEventType));
            }
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            m_Callbacks.Remove((typeof(TEventType), callback, useTrickleDown));
        }

        internal virtual void Registered(Type eventType)
        {
        }

        /// <summary>
        /// Trickle-down callbacks from the root to the target, then the others from the target up to the root (only the
        /// target's for an event that does not bubble); StopPropagation ends the walk after the current element.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            e.target ??= this;
            List<CallbackEventHandler> path = new List<CallbackEventHandler>();
            for (CallbackEventHandler handler = (CallbackEventHandler)e.target; handler != null; handler = handler.parentHandler)
            {
                path.Add(handler);
            }
            for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
            {
                path[i].Invoke(e, TrickleDown.TrickleDown);
            }
            int last = e.bubbles ? path.Count : 1;
            for (int i = 0; i < last && !e.isPropagationStopped; i++)
            {
                path[i].Invoke(e, TrickleDown.NoTrickleDown);
            }
        }

        /// <summary>An exception in a callback is logged and the other callbacks still run.</summary>
        void Invoke(EventBase e, TrickleDown phase)
        {
            e.currentTarget = this;
            foreach ((Type type, Delegate callback, TrickleDown callbackPhase) in m_Callbacks.ToArray())
            {
                if (type != e.GetType() || callbackPhase != phase)
                {
                    continue;
                }
                try
                {
                    callback.DynamicInvoke(e);
                }
                catch (System.Reflection.TargetInvocationException error)
                {
                    Debug.LogException(error.InnerException ?? error);
                }
            }
        }
    }

    /// <summary>Pointer capture: one element per pointer id; losing it sends a PointerCaptureOutEvent.</summary>
    public static class PointerCaptureHelper
    {
        static readonly Dictionary<int, IEventHandler> s_Captures = new Dictionary<int, IEventHandler>();

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (s_Captures.TryGetValue(pointerId, out IEventHandler previous) && previous == handler)
            {
                return;
            }
            s_Captures[pointerId] = handler;
            previous?.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            s_Captures.TryGetValue(pointerId, out IEventHandler holder) && holder == handler;

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler.HasPointerCapture(pointerId))
            {
                s_Captures.Remove(pointerId);
                handler.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
            }
        }
    }
}
