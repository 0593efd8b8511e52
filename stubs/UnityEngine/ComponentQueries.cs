// Stand-in for the Unity engine (UnityEngine.dll): the component queries that skip inactive objects unless asked (GetComponentsInChildren(bool)...).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        /// <summary>Components of this object and its children; inactive objects only when includeInactive.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : null;
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.m_Children)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }
    }

    public partial class Component
    {
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
    }
}
