/*
 * Creates buttons, slots and labels with a base class plus optional extra classes, toggles the
 * tab--active class, and shortens text with an ellipsis. Each factory adds the extras in call
 * order and skips null or empty entries, so callers can pass optional classes without checking
 * them first.
 */
using System;
using Peltedex.Client.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Small element factories for the runtime UI: every button carries the
    /// shared <c>button</c> class, every slot the <c>slot</c> class, so no
    /// window has to repeat these properties inline.
    /// </summary>
    internal static class UiBuild
    {
        /// <summary>
        /// "button" is added before the extras, and onClick is attached only when it is not null,
        /// so a null action gives a button that does nothing when clicked.
        /// </summary>
        public static Button MakeButton(string text, Action onClick, params string[] classes)
        {
            var button = new Button { text = text };
            button.AddToClassList("button");
            foreach (string extra in classes)
            {
                if (!string.IsNullOrEmpty(extra))
                    button.AddToClassList(extra);
            }

            if (onClick != null)
                button.clicked += onClick;

            return button;
        }

        /// <summary>
        /// Same steps as MakeButton, with "slot" as the base class instead of "button".
        /// </summary>
        public static Button MakeSlot(string text, Action onClick, params string[] classes)
        {
            var button = new Button { text = text };
            button.AddToClassList("slot");
            foreach (string extra in classes)
            {
                if (!string.IsNullOrEmpty(extra))
                    button.AddToClassList(extra);
            }

            if (onClick != null)
                button.clicked += onClick;

            return button;
        }

        public static Label MakeLabel(string text, params string[] classes)
        {
            var label = new Label(text);
            // Rich text is turned off, so text that contains markup-like tags is shown literally.
            label.enableRichText = false;
            foreach (string extra in classes)
            {
                if (!string.IsNullOrEmpty(extra))
                    label.AddToClassList(extra);
            }

            return label;
        }

        /// <summary>
        /// Adding a class that is already present, or removing one that is absent, leaves the
        /// element unchanged.
        /// </summary>
        public static void SetActive(VisualElement element, bool active)
        {
            if (active)
                element.AddToClassList("tab--active");
            else
                element.RemoveFromClassList("tab--active");
        }

        /// <summary>Text longer than <paramref name="max"/> is cut and ends with an ellipsis.</summary>
        public static string Short(string text, int max)
        {
            // The ellipsis takes the last position: "Bonjour" with max 5 gives "Bonj…", five
            // characters. Because max - 1 is the cut length, max must be at least 1 whenever the
            // text is longer. A null text returns an empty string.
            if (!string.IsNullOrEmpty(text) && text.Length > max)
                return text.Substring(0, max - 1) + "…";
            return text ?? string.Empty;
        }
    }
}
