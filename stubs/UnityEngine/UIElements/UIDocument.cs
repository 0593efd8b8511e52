// Stand-in for the Unity engine (UnityEngine.UIElementsModule): UIDocument, PanelSettings and VisualTreeAsset,
// whose UXML text is read with System.Xml into VisualElements.
using System;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class PanelSettings : ScriptableObject
    {
    }

    public class VisualTreeAsset : Object
    {
        readonly XElement m_Uxml;

        internal VisualTreeAsset(string uxml) => m_Uxml = XDocument.Parse(uxml).Root;

        public TemplateContainer Instantiate()
        {
            TemplateContainer container = new TemplateContainer();
            CloneTree(container);
            return container;
        }

        /// <summary>Adds the asset's elements under target.</summary>
        public void CloneTree(VisualElement target)
        {
            foreach (XElement child in m_Uxml.Elements())
            {
                VisualElement element = Build(child);
                if (element != null)
                {
                    target.Add(element);
                }
            }
        }

        static VisualElement Build(XElement x)
        {
            VisualElement element;
            switch (x.Name.LocalName)
            {
                case "Style":
                    return null;
                case "VisualElement":
                    element = new VisualElement();
                    break;
                case "Label":
                    element = new Label();
                    break;
                case "Button":
                    element = new Button();
                    break;
                case "TextField":
                    element = new TextField();
                    break;
                case "ScrollView":
                    element = new ScrollView();
                    break;
                default:
                    Debug.LogWarning($"UXML: <{x.Name.LocalName}> is not known here; read as a VisualElement.");
                    element = new VisualElement();
                    break;
            }
            element.name = (string)x.Attribute("name") ?? string.Empty;
            foreach (string className in ((string)x.Attribute("class") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                element.AddToClassList(className);
            }
            if (element is TextElement textElement && x.Attribute("text") != null)
            {
                textElement.text = (string)x.Attribute("text");
            }
            if (element is TextField field)
            {
                field.label = (string)x.Attribute("label");
                field.SetValueWithoutNotify((string)x.Attribute("value"));
            }
            foreach (XElement child in x.Elements())
            {
                VisualElement built = Build(child);
                if (built != null)
                {
                    element.Add(built);
                }
            }
            return element;
        }
    }

    /// <summary>Builds its root from the visual tree asset each time it is enabled.</summary>
    public sealed class UIDocument : MonoBehaviour
    {
        private VisualTreeAsset m_Tree;

        public PanelSettings panelSettings { get; set; }

        /// <summary>Setting it while enabled rebuilds the root.</summary>
        public VisualTreeAsset visualTreeAsset
        {
            get => m_Tree;
            set
            {
                m_Tree = value;
                if (isActiveAndEnabled && rootVisualElement != null)
                {
                    Rebuild();
                }
            }
        }

        public float sortingOrder { get; set; }

        public VisualElement rootVisualElement { get; private set; }

        private void OnEnable() => Rebuild();

        void Rebuild()
        {
            rootVisualElement = new TemplateContainer { m_Document = this };
            m_Tree?.CloneTree(rootVisualElement);
        }
    }
}
