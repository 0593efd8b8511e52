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
    }

    public sealed class ClickEvent : EventBase
    {
    }

    public sealed class PointerDownEvent : EventBase
    {
        public int clickCount { get; set; } = 1;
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
            }
        }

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
            for (int i = 0; i < path.Count && !e.isPropagationStopped; i++)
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
}
