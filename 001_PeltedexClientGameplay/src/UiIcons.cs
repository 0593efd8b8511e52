/*
 * Keeps one icon child, named "icon", at the start of a parent element and restyles it on each
 * call. It shows a catalogue texture when one exists and otherwise a coloured rounded square with
 * initials. Apply finds the existing child by name and reuses it, so repeated calls update a
 * single element. ApplyItem and ApplySpell only build the catalogue key before calling Apply, and
 * Clear removes the child.
 */
using Peltedex.Client.Gameplay.Art;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Applies an <see cref="IconCatalog"/> icon to an existing element: spells, items or a
    /// state icon on a row. Without a texture the icon falls back to coloured initials.
    /// </summary>
    public static class UiIcons
    {
        public static VisualElement Apply(VisualElement parent, string iconKey, string label, float size)
        {
            if (parent == null)
                return null;
            // Q searches the parent's descendants by name, so an existing icon is reused; a new
            // one is inserted at index 0 and ignores pointer events, which leaves clicks to the
            // parent.
            VisualElement icon = parent.Q<VisualElement>(ElementName);
            if (icon == null)
            {
                icon = new VisualElement { name = ElementName, pickingMode = PickingMode.Ignore };
                parent.Insert(0, icon);
            }
            // Size and centring are applied again on every call, so the same icon can be resized
            // later.
            icon.style.width = size;
            icon.style.height = size;
            icon.style.flexShrink = 0;
            icon.style.alignItems = Align.Center;
            icon.style.justifyContent = Justify.Center;
            Texture2D texture = IconCatalog.TextureFor(iconKey);
            Label glyph = icon.Q<Label>();
            // With a texture, the background colour is cleared and any glyph left from an earlier
            // fallback is emptied rather than removed.
            if (texture != null)
            {
                icon.style.backgroundImage = new StyleBackground(texture);
                icon.style.backgroundColor = Color.clear;
                if (glyph != null)
                    glyph.text = string.Empty;
                return icon;
            }
            // Setting the texture to null clears an image left by an earlier call before the
            // fallback colour is applied.
            icon.style.backgroundImage = new StyleBackground((Texture2D)null);
            icon.style.backgroundColor = IconCatalog.FallbackColor(iconKey);
            icon.style.borderTopLeftRadius = 4f;
            icon.style.borderTopRightRadius = 4f;
            icon.style.borderBottomLeftRadius = 4f;
            icon.style.borderBottomRightRadius = 4f;
            // The glyph label is created only once and reused on later calls.
            if (glyph == null)
            {
                glyph = new Label { pickingMode = PickingMode.Ignore };
                glyph.enableRichText = false;
                glyph.style.unityTextAlign = TextAnchor.MiddleCenter;
                glyph.style.color = new Color(0.92f, 0.92f, 0.88f);
                icon.Add(glyph);
            }
            // Initials come from the label when it is not empty, and otherwise from the catalogue
            // name for the key.
            glyph.text = IconCatalog.Initials(!string.IsNullOrEmpty(label) ? label : IconCatalog.NameOf(iconKey));
            // Font size scales with the icon but never drops below 9: size 22 gives 9.24, size 40
            // gives 16.8, and size 20 gives 8.4, which is raised to 9.
            glyph.style.fontSize = Mathf.Max(9f, size * 0.42f);
            return icon;
        }

        public static VisualElement ApplyItem(VisualElement parent, int templateId, string label, float size)
        {
            return Apply(parent, IconCatalog.ItemKey(templateId), label, size);
        }

        public static VisualElement ApplySpell(VisualElement parent, int spellId, string label, float size)
        {
            return Apply(parent, IconCatalog.SpellKey(spellId), label, size);
        }

        /// <summary>Removes the icon child, if there is one.</summary>
        public static void Clear(VisualElement parent)
        {
            // A null parent is ignored, as in Apply.
            if (parent == null)
                return;
            VisualElement icon = parent.Q<VisualElement>(ElementName);
            if (icon != null)
                icon.RemoveFromHierarchy();
        }

        /// <summary>
        /// Apply and Clear both look up the icon child by this name.
        /// </summary>
        public const string ElementName = "icon";

        public const float CellSize = 40f;

        public const float RowSize = 22f;
    }
}
