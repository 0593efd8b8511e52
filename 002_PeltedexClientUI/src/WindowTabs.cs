/*
 * Shows exactly one panel group at a time and marks its tab button with OnClass. Bind attaches a
 * click handler per button that calls Select with that button's index, then selects the start tab.
 * Select clamps the index, toggles each group's visibility through UiHelpers.SetVisible and sets
 * the class on the matching button.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;
using UnityEngine;

namespace Peltedex.Client.UI
{
    public static class WindowTabs
    {
        public const string OnClass = "tab-button--on";

        // Schalter- und Anzeigezustand in einem Schritt, sonst driften
        // sie auseinander.
        public static int Select(
            IReadOnlyList<Button> buttons, IReadOnlyList<VisualElement> groups, int index)
        {
            // -1 signals that nothing could be selected.
            if (buttons == null || groups == null || groups.Count == 0) return -1;
            // With 3 groups, index 5 becomes 2 and -1 becomes 0.
            var i = System.Math.Max(0, System.Math.Min(index, groups.Count - 1));
            for (var k = 0; k < groups.Count; k++)
            {
                UiHelpers.SetVisible(groups[k], k == i);
                // Groups without a matching button still toggle; extra buttons are ignored.
                if (k < buttons.Count)
                    buttons[k].EnableInClassList(OnClass, k == i);
            }
            return i;
        }

        /// Verknüpft jeden Schalter mit seiner Gruppe und wählt den Start-Tab.
        public static void Bind(
            IReadOnlyList<Button> buttons, IReadOnlyList<VisualElement> groups, int start)
        {
            // Each call adds handlers, so binding the same buttons twice runs Select twice per
            // click.
            for (var i = 0; i < buttons.Count && i < groups.Count; i++)
            {
                // The copy gives each closure its own index; capturing i would leave every handler
                // with the final loop value.
                var target = i;
                buttons[i].clicked += () => Select(buttons, groups, target);
            }
            Select(buttons, groups, start);
        }
    }
}
