// Stand-in for the Unity engine (UnityEngine.dll): Object, GameObject, Component, MonoBehaviour, ScriptableObject.
// It keeps the object graph and the message order of Unity (Awake, OnEnable, Start, Update, LateUpdate, OnDestroy);
// the frames themselves are run by PlayerLoop.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        static int s_NextId;
        readonly int m_InstanceId = ++s_NextId;
        internal bool m_Destroyed;

        public string name { get; set; } = string.Empty;

        public int GetInstanceID() => m_InstanceId;

        public static implicit operator bool(Object obj) => obj is not null && !obj.m_Destroyed;

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_Destroyed;
            bool bNull = b is null || b.m_Destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_Destroyed;

        public override int GetHashCode() => m_InstanceId;

        /// <summary>
        /// Gives the bare name in this stub; Unity's Object.ToString adds the type in parentheses,
        /// as "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name;

        /// <summary>Destroys at the end of the current frame, as Unity does.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is not null && !obj.m_Destroyed)
            {
                PlayerLoop.QueueDestroy(obj);
            }
        }

        /// <summary>Destroys at the end of the first frame that ends after the delay (game time), as Unity does.</summary>
        public static void Destroy(Object obj, float delay)
        {
            if (delay <= 0f)
            {
                Destroy(obj);
            }
            else if (obj is not null && !obj.m_Destroyed)
            {
                PlayerLoop.QueueDestroy(obj, Time.time + delay);
            }
        }

        public static void DestroyImmediate(Object obj) => obj?.DestroyNow();

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is not null)
            {
                go.transform.root.gameObject.m_DontDestroy = true;
            }
        }

        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
        }
    }

    public partial class ScriptableObject : Object
    {
        /// <summary>
        /// Builds with new T() and sends neither Awake nor OnEnable, unlike Unity, which calls both
        /// on a new ScriptableObject and needs no parameterless-constructor constraint.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            T instance = new T();
            instance.name = typeof(T).Name;
            return instance;
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) where T : class => gameObject.TryGetComponent(out component);

        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();

        public T[] GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();

        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (m_Destroyed)
            {
                return;
            }
            if (this is Behaviour behaviour && behaviour.m_Awoken && behaviour.isActiveAndEnabled)
            {
                behaviour.Send("OnDisable");
            }
            if (this is Behaviour awoken && awoken.m_Awoken)
            {
                awoken.Send("OnDestroy");
            }
            base.DestroyNow();
            gameObject?.m_Components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        bool m_Enabled = true;
        internal bool m_Awoken;
        internal bool m_Started;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                if (m_Awoken && gameObject.activeInHierarchy)
                {
                    Send(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && gameObject is not null && gameObject.activeInHierarchy;

        static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string message)
        {
            lock (s_Messages)
            {
                if (!s_Messages.TryGetValue((type, message), out MethodInfo method))
                {
                    for (Type t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                    {
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                    s_Messages[(type, message)] = method;
                }
                return method;
            }
        }

        internal bool HasMessage(string message) => FindMessage(GetType(), message) != null;

        /// <summary>Calls a Unity message; an exception is logged and does not stop the frame, as in Unity.</summary>
        internal void Send(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                object result = method.Invoke(this, null);
                if (result is System.Collections.IEnumerator routine && this is MonoBehaviour mono)
                {
                    mono.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException error)
            {
                Debug.LogException(error.InnerException ?? error);
            }
        }
    }
}
