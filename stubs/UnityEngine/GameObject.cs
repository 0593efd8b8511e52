// Stand-in for the Unity engine (UnityEngine.dll): GameObject, Transform hierarchy and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_DontDestroy;
        bool m_Active = true;

        public GameObject() : this("GameObject")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            m_Components.Add(transform);
            scene = SceneManager.GetActiveScene();
            PlayerLoop.Register(this);
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        public Scene scene { get; internal set; }

        public string tag { get; set; } = "Untagged";

        public int layer { get; set; }

        public bool activeSelf => m_Active;

        public bool activeInHierarchy => m_Active && !m_Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_Active == value)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            m_Active = value;
            bool isActive = activeInHierarchy;
            if (wasActive != isActive)
            {
                PlayerLoop.ActiveChanged(this, isActive);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            AddRequired(type);
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            m_Components.Add(component);
            PlayerLoop.Added(component);
            return component;
        }

        /// <summary>Adds a component whose fields the caller sets before Awake runs, as a scene file does.</summary>
        public T AddComponent<T>(Action<T> serializedFields) where T : Component
        {
            AddRequired(typeof(T));
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            component.name = name;
            serializedFields?.Invoke(component);
            m_Components.Add(component);
            PlayerLoop.Added(component);
            return component;
        }

        void AddRequired(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(require.required) == null)
                {
                    AddComponent(require.required);
                }
            }
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in m_Components)
            {
                if (component is T match && !component.m_Destroyed)
                {
                    return match;
                }
            }
            return null;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_Components)
            {
                if (type.IsInstanceOfType(component) && !component.m_Destroyed)
                {
                    return component;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component) where T : class
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() where T : class
        {
            List<T> found = new List<T>();
            foreach (Component component in m_Components)
            {
                if (component is T match && !component.m_Destroyed)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Inactive children are searched here, unlike Unity, whose GetComponentInChildren()
        /// without an argument returns only components on active GameObjects.
        /// </summary>
        public T GetComponentInChildren<T>() where T : class
        {
            T found = GetComponent<T>();
            if (found != null)
            {
                return found;
            }
            foreach (Transform child in transform.m_Children)
            {
                found = child.gameObject.GetComponentInChildren<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Components on inactive objects are included here, unlike Unity, where
        /// GetComponentsInChildren() without an argument skips inactive GameObjects the way
        /// GetComponentsInChildren(false) does.
        /// </summary>
        public T[] GetComponentsInChildren<T>() where T : class
        {
            List<T> found = new List<T>(GetComponents<T>());
            foreach (Transform child in transform.m_Children)
            {
                found.AddRange(child.gameObject.GetComponentsInChildren<T>());
            }
            return found.ToArray();
        }

        /// <summary>
        /// Inactive parents are searched too, unlike Unity, whose GetComponentInParent() without an
        /// argument returns only components on active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in PlayerLoop.Objects)
            {
                if (go.name == name && go.activeInHierarchy)
                {
                    return go;
                }
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed)
            {
                return;
            }
            foreach (Transform child in transform.m_Children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component component in m_Components.ToArray())
            {
                if (component is not Transform)
                {
                    component.DestroyNow();
                }
            }
            transform.SetParent(null);
            transform.DestroyNow();
            base.DestroyNow();
            PlayerLoop.Unregister(this);
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_Children = new List<Transform>();
        Transform m_Parent;

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value);
        }

        public Transform root => m_Parent == null ? this : m_Parent.root;

        public int childCount => m_Children.Count;

        public Transform GetChild(int index) => m_Children[index];

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var pose = WorldPose();
            m_Parent?.m_Children.Remove(this);
            m_Parent = newParent;
            newParent?.m_Children.Add(this);
            if (worldPositionStays)
            {
                RestoreWorldPose(pose);
            }
        }

        /// <summary>
        /// Only the names of direct children are compared, unlike Unity, where a path such as "a/b"
        /// descends through the hierarchy; here a name containing a slash finds nothing.
        /// </summary>
        public Transform Find(string childName)
        {
            foreach (Transform child in m_Children)
            {
                if (child.gameObject.name == childName)
                {
                    return child;
                }
            }
            return null;
        }

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    public class Coroutine
    {
        internal readonly IEnumerator m_Routine;
        internal readonly MonoBehaviour m_Owner;
        internal object m_Waiting;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSecondsRealtime(float seconds) => m_Seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => PlayerLoop.StopCoroutine(routine);

        public void StopAllCoroutines() => PlayerLoop.StopCoroutines(this);

        public void Invoke(string methodName, float time) => StartCoroutine(InvokeLater(methodName, time));

        IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            Send(methodName);
        }

        public static void print(object message) => Debug.Log(message);
    }
}
