// Stand-in for the Unity engine (UnityEngine.UIElementsModule): UIDocument, PanelSettings and VisualTreeAsset,
// whose UXML text is read with System.Xml into VisualElements.
using System;
using System.Globalization;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode
    {
        ConstantPhysicalSize = 0,
        ConstantPixelSize = 1,
        ScaleWithScreenSize = 2
    }

    /// <summary>How the panel's units map to screen pixels; only the scale the layout stand-in needs is computed.</summary>
    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPixelSize;

        /// <summary>Screen pixels per panel unit in ConstantPixelSize.</summary>
        public float scale { get; set; } = 1f;

        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);

        /// <summary>In ScaleWithScreenSize: 0 follows the width, 1 the height, in between a log-weighted mix.</summary>
        public float match { get; set; }

        internal float ScaleFor(int width, int height)
        {
            switch (scaleMode)
            {
                // Only the match-width-or-height rule is applied here, while Unity also offers the
                // Shrink and Expand screen match modes.
                case PanelScaleMode.ScaleWithScreenSize when referenceResolution.x > 0 && referenceResolution.y > 0:
                    double logWidth = Math.Log2((double)width / referenceResolution.x);
                    double logHeight = Math.Log2((double)height / referenceResolution.y);
                    return (float)Math.Pow(2.0, logWidth + (logHeight - logWidth) * Math.Clamp(match, 0f, 1f));
                case PanelScaleMode.ConstantPixelSize when scale > 0f:
                    return scale;
                // ConstantPhysicalSize gives 1 in this stub, while Unity scales that mode by the
                // screen DPI against a reference DPI.
                default:
                    return 1f;
            }
        }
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
                // A Style element is dropped here and no style sheet is attached, while Unity
                // attaches the referenced style sheet to the parent element.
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
                case "Toggle":
                    element = new Toggle();
                    break;
                case "Slider":
                    element = new Slider();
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
            // Of the inline style, only what the views set: display: none (a window hidden until opened).
            foreach (string declaration in ((string)x.Attribute("style") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = declaration.Split(':', 2);
                if (pair.Length == 2 && pair[0].Trim() == "display" && pair[1].Trim() == "none")
                {
                    element.style.display = DisplayStyle.None;
                }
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
            if (element is Toggle toggle)
            {
                toggle.label = (string)x.Attribute("label");
                toggle.text = (string)x.Attribute("text");
                toggle.SetValueWithoutNotify(string.Equals((string)x.Attribute("value"), "true", StringComparison.OrdinalIgnoreCase));
            }
            if (element is Slider slider)
            {
                slider.label = (string)x.Attribute("label");
                slider.lowValue = Number(x, "low-value", slider.lowValue);
                slider.highValue = Number(x, "high-value", slider.highValue);
                slider.SetValueWithoutNotify(Number(x, "value", slider.value));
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

        static float Number(XElement x, string attribute, float fallback) =>
            float.TryParse((string)x.Attribute(attribute), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;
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

        internal IPanel m_Panel;

        private void OnEnable() => Rebuild();

        void Rebuild()
        {
            m_Panel ??= new Panel(this);
            rootVisualElement = new TemplateContainer { m_Document = this };
            m_Tree?.CloneTree(rootVisualElement);
        }
    }
}
