// Stand-in for the Unity engine (UnityEngine.dll): Object.Instantiate, the scene queries (FindObjectsByType...) and hideFlags.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public partial class Object
    {
        public HideFlags hideFlags { get; set; }

        /// <summary>Every live GameObject or component of that type, in creation order.</summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in PlayerLoop.Objects)
            {
                if (go.m_Destroyed || (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy))
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    found.Add(go);
                }
                foreach (Component component in go.m_Components)
                {
                    if (!component.m_Destroyed && type.IsInstanceOfType(component))
                    {
                        found.Add(component);
                    }
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// sortMode is ignored, so results come in scan order, each GameObject followed by its
        /// components; Unity sorts them by instance ID when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Array.ConvertAll(FindObjectsByType(typeof(T), findObjectsInactive), o => (T)o);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T FindAnyObjectByType<T>() where T : Object
        {
            Object[] found = FindObjectsByType(typeof(T), FindObjectsInactive.Exclude);
            return found.Length > 0 ? (T)found[0] : null;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();

        /// <summary>
        /// A copy of a GameObject (or of a component's GameObject) with its children and components;
        /// the components' fields are copied as they are (references into the original are not
        /// redirected to the copy), arrays and property blocks as copies. The copy wakes once it is whole.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            // Unity also clones other Objects, such as ScriptableObjects and materials; this stub
            // throws for anything but a GameObject or component.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new NotSupportedException("Instantiate copies GameObjects and components only here.");
            GameObject copy = CopyHierarchy(source);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            copy.SetActive(source.activeSelf);
            if (original is Component component)
            {
                return (T)(Object)copy.m_Components[source.m_Components.IndexOf(component)];
            }
            return (T)(Object)copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null, false);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            // Runs after the copy has already woken and been enabled, so its Awake and OnEnable
            // see the original's local pose; in Unity they already see the given position and
            // rotation.
            t.SetPositionAndRotation(position, rotation);
            return copy;
        }

        /// <summary>Built inactive, so nothing wakes before every component holds its copied fields.</summary>
        static GameObject CopyHierarchy(GameObject source)
        {
            GameObject copy = new GameObject(source.name);
            copy.SetActive(false);
            copy.tag = source.tag;
            copy.layer = source.layer;
            copy.hideFlags = source.hideFlags;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.m_Components)
            {
                if (component is Transform)
                {
                    continue;
                }
                Component clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.gameObject = copy;
                clone.name = copy.name;
                CopyFields(component, clone);
                copy.m_Components.Add(clone);
                PlayerLoop.Added(clone);
            }
            foreach (Transform child in source.transform.m_Children)
            {
                GameObject childCopy = CopyHierarchy(child.gameObject);
                childCopy.transform.SetParent(copy.transform, false);
                childCopy.SetActive(child.gameObject.activeSelf);
            }
            return copy;
        }

        static void CopyFields(Component from, Component to)
        {
            if (from is Behaviour behaviour)
            {
                ((Behaviour)to).enabled = behaviour.enabled;
            }
            for (Type t = from.GetType(); t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                // Copies every instance field, serialized or not, shallowly except arrays and
                // property blocks; Unity copies only serialized fields, giving lists and
                // serializable class instances their own copies and leaving the rest at defaults.
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(from);
                    // Arrays and property blocks are the copy's own, as serialized data is (a renderer's materials).
                    if (value is Array array)
                    {
                        value = array.Clone();
                    }
                    else if (value is MaterialPropertyBlock block)
                    {
                        MaterialPropertyBlock own = new MaterialPropertyBlock();
                        own.CopyFrom(block);
                        value = own;
                    }
                    field.SetValue(to, value);
                }
            }
        }
    }
}
