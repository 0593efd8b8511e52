using System;
using System.Collections.Generic;
using System.Globalization;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// Pure wording helpers for item, ingredient, listing and set tooltips; every number is printed
    /// with the invariant culture so digits never depend on the player's locale.
    /// </summary>
    public static class ItemText
    {
        public const int RarityCount = 4;

        /// <summary>
        /// Indexed by equip slot; entries 8 and 9 must stay the aesthetic slots tested by
        /// IsAestheticSlot, and SlotCount follows this array's length.
        /// </summary>
        private static readonly string[] SlotNames = { "Tête", "Cape", "Amulette", "Anneau", "Ceinture", "Bottes", "Arme", "Monture", "Apparat", "Familier" };
        /// <summary>
        /// Indexed by stat id; index 0 is a placeholder so real ids start at 1, and IsPercent
        /// relies on ids 8 to 13, 15 and 16 keeping these positions.
        /// </summary>
        private static readonly string[] StatNames = { "?", "Vitalité", "Force", "Intelligence", "Agilité", "Sagesse", "Initiative", "Chance", "Résistance Neutre", "Résistance Terre", "Résistance Feu", "Résistance Lumière", "Résistance Eau", "Résistance Air", "Dommages", "Critique", "Prospection", "PA", "PM" };

        public static bool IsAestheticSlot(int slot)
        {
            return slot == 8 || slot == 9;
        }

        public static int SlotCount => SlotNames.Length;

        public static string SlotName(int slot)
        {
            // Out-of-range slots, negative ones included, read as "?" instead of throwing.
            return slot >= 0 && slot < SlotNames.Length ? SlotNames[slot] : "?";
        }

        public static string StatName(int stat)
        {
            return stat >= 0 && stat < StatNames.Length ? StatNames[stat] : "?";
        }

        public static bool IsPercent(int stat)
        {
            // The six resistances (8 to 13) plus Critique (15) and Prospection (16) print with a
            // percent sign.
            return stat is >= 8 and <= 13 || stat is 15 or 16;
        }

        public static string StatLine(int stat, int value)
        {
            // A true minus sign (U+2212) with the absolute value, so -5 Force reads "−5 Force" and
            // never "+-5".
            var sign = value < 0 ? "−" : "+";
            return sign + Math.Abs(value).ToString(CultureInfo.InvariantCulture) + (IsPercent(stat) ? " %" : string.Empty) + " " + StatName(stat);
        }

        public static string RarityClass(int rarity)
        {
            // Unknown rarities fall back to the rarity-0 class, so a rarity of 7 gives "rarity-0"
            // rather than a class with no style.
            return "rarity-" + (rarity >= 0 && rarity < RarityCount ? rarity : 0).ToString(CultureInfo.InvariantCulture);
        }

        public static string Label(InventoryItemInfo item)
        {
            var name = item.Name;
            var rarity = string.IsNullOrEmpty(item.RarityName) ? string.Empty : " [" + item.RarityName + "]";
            var quantity = item.Quantity > 1 ? " ×" + item.Quantity.ToString(CultureInfo.InvariantCulture) : string.Empty;
            return name + rarity + quantity;
        }

        public static TooltipModel Tooltip(InventoryItemInfo item)
        {
            var lines = new List<string>();
            if (item.Kind == (int)ItemKind.Equipment)
            {
                lines.Add(SlotName(item.EquipSlot) + " · niveau " + item.RequiredLevel.ToString(CultureInfo.InvariantCulture));
                // Not item text: aesthetic gear is visible social expression, never power.
                if (IsAestheticSlot(item.EquipSlot))
                    lines.Add("Purement esthétique : visible de tous, sans caractéristique");
            }
            else if (item.Kind == (int)ItemKind.Quest)
            {
                lines.Add("Objet de quête");
            }
            else if (item.Kind == (int)ItemKind.Material)
            {
                lines.Add("Matériau");
            }

            foreach (var stat in item.Stats)
                lines.Add(StatLine(stat.Stat, stat.Value));

            if (item.Set != null)
                lines.AddRange(SetLines(item.Set));

            if (item.HealHp > 0)
                lines.Add("Rend " + item.HealHp.ToString(CultureInfo.InvariantCulture) + " PV (hors combat)");

            // Shared catalog (ItemInfoCatalog): one wording for icon, tooltip,
            // opening broadcast and the non-binding result preview.
            AddInfo(lines, item.TemplateId);

            var title = item.Name + (item.Quantity > 1 ? " ×" + item.Quantity.ToString(CultureInfo.InvariantCulture) : string.Empty);
            // Inserted last, at index 0, so the rarity name sits above the slot line even though
            // the other lines were built first.
            if (!string.IsNullOrEmpty(item.RarityName))
                lines.Insert(0, item.RarityName);
            return new TooltipModel(title, RarityClass(item.Rarity), lines);
        }

        // Shared catalog (ItemInfoCatalog) — icon, tooltip, the opening
        // broadcast and the non-binding result preview share this wording.
        private static void AddInfo(List<string> lines, int templateId)
        {
            var lore = ItemInfoCatalog.Shared.Lines(templateId);
            // No lore means no blank separator either, so an item without catalog text ends
            // without a trailing empty line.
            if (lore.Count == 0)
                return;
            // A blank line separates lore from the lines above it only when some line precedes it.
            if (lines.Count > 0)
                lines.Add(string.Empty);
            lines.AddRange(lore);
        }

        /// <summary>
        /// Tooltip for a craft ingredient slot: the material, its catalog lore
        /// and how many the crafter holds. Red counts are drawn in the panel's
        /// own house colour, so they are not conveyed by colour alone : the
        /// X / Y below carries the same fact in text.
        /// </summary>
        public static TooltipModel IngredientTooltip(RecipeIngredientInfo ingredient)
        {
            var lines = new List<string>
            {
                "Possédé : " + ingredient.Owned.ToString(CultureInfo.InvariantCulture) + " / " + ingredient.Quantity.ToString(CultureInfo.InvariantCulture)
            };
            AddInfo(lines, ingredient.TemplateId);
            return new TooltipModel(ingredient.Name, RarityClass(0), lines)
            {
                IconKey = Peltedex.Client.Gameplay.Art.IconCatalog.ItemKey(ingredient.TemplateId)
            };
        }

        // The complement rule: what would happen if this item got into the bag.
        public static TooltipModel Tooltip(InventoryItemInfo item, InventoryViewModel inventory)
        {
            var model = Tooltip(item);
            model.IconKey = Peltedex.Client.Gameplay.Art.IconCatalog.ItemKey(item.TemplateId);
            // Only equipment with a known slot is compared; slots at or past SlotCount keep the
            // plain tooltip.
            if (inventory == null || item.Kind != (int)ItemKind.Equipment || item.EquipSlot >= SlotNames.Length)
                return model;
            var worn = inventory.EquipmentAt(item.EquipSlot);
            // The item already worn gets a "Porté" marker instead of a comparison against itself,
            // which would always be empty.
            if (worn != null && worn.ItemId == item.ItemId)
            {
                // The lines are copied into a new model so the model returned by Tooltip(item) is
                // not changed in place.
                var wornLines = new List<string>(model.Lines) { "Porté" };
                return new TooltipModel(model.Title, model.RarityClass, wornLines) { IconKey = model.IconKey };
            }
            model.ComparedTo = worn != null ? "Comparé à : " + worn.Name : "Emplacement libre";
            // An empty slot compares against no stats, so every candidate stat shows as a gain.
            model.Deltas = Compare(item.Stats, worn != null ? worn.Stats : Array.Empty<ItemStatValue>());
            return model;
        }

        /// <summary>
        /// Difference from the wielder's own stats, in signed lines of the same
        /// wording as the item itself. One line when both items share no stat at
        /// all, so "Aucune différence" actually means identical, not unknown.
        /// </summary>
        public static List<TooltipDelta> Compare(IReadOnlyList<ItemStatValue> candidate, IReadOnlyList<ItemStatValue> worn)
        {
            // Sorted by stat id so delta lines come out in a stable order; duplicate stats on one
            // item add up.
            var totals = new SortedDictionary<int, int>();
            if (candidate != null)
                foreach (var stat in candidate)
                    totals[stat.Stat] = (totals.TryGetValue(stat.Stat, out var sum) ? sum : 0) + stat.Value;
            if (worn != null)
                foreach (var stat in worn)
                    totals[stat.Stat] = (totals.TryGetValue(stat.Stat, out var sum) ? sum : 0) - stat.Value;
            var lines = new List<TooltipDelta>();
            foreach (var pair in totals)
                if (pair.Value != 0)
                    lines.Add(new TooltipDelta(StatLine(pair.Key, pair.Value), pair.Value > 0 ? 1 : -1));
            if (lines.Count == 0)
                lines.Add(new TooltipDelta("Aucune différence", 0));
            return lines;
        }

        public static TooltipModel Tooltip(AuctionListingInfo listing)
        {
            var lines = new List<string>();
            foreach (var stat in listing.Stats)
                lines.Add(StatLine(stat.Stat, stat.Value));
            AddInfo(lines, listing.TemplateId);
            var title = listing.Name + (listing.Quantity > 1 ? " ×" + listing.Quantity.ToString(CultureInfo.InvariantCulture) : string.Empty);
            return new TooltipModel(title, RarityClass(listing.Rarity), lines)
            {
                IconKey = Peltedex.Client.Gameplay.Art.IconCatalog.ItemKey(listing.TemplateId)
            };
        }

        /// <summary>Full set readout: pieces worn, every bonus tier, the live one marked.</summary>
        public static List<string> SetLines(ItemSetInfo set)
        {
            // The leading empty string sets the set block apart from the stat lines above it.
            var lines = new List<string> { string.Empty, set.Name + " (" + set.Worn + "/" + set.Total + ")" };
            foreach (var piece in set.Pieces)
                lines.Add((piece.Worn ? "✓ " : "· ") + piece.Name);
            var active = ActiveTier(set);
            foreach (var tier in set.Tiers)
            {
                var bonus = new List<string>();
                foreach (var stat in tier.Stats)
                    bonus.Add(StatLine(stat.Stat, stat.Value));
                // Only the tier equal to ActiveTier gets the arrow; the others are indented by two
                // spaces to keep columns aligned.
                lines.Add((tier.Pieces == active ? "▸ " : "  ") + "(" + tier.Pieces + ") " + string.Join(", ", bonus));
            }
            return lines;
        }

        /// <summary>
        /// Highest tier whose piece count is reached: tiers 2, 4, 6 with 5 worn give 4; with fewer
        /// worn than any tier, 0, and no line is marked.
        /// </summary>
        public static int ActiveTier(ItemSetInfo set)
        {
            var active = 0;
            foreach (var tier in set.Tiers)
                if (tier.Pieces <= set.Worn && tier.Pieces > active)
                    active = tier.Pieces;
            return active;
        }

        /// <summary>
        /// A flouz amount ready to print, thin-space grouped so 1000000 can never
        /// read as 1.000.000. Shared by the trade books and the trading window.
        /// </summary>
        public static string Flouz(long amount)
        {
            // Thin no-break spaces (\u2009) : the art font's em-wide space
            // glyph is 1.001 em, which rendered as 3.004 em under the 3 px
            // gap and overflowed anything built to the exact content width.
            return amount.ToString("N0", CultureInfo.InvariantCulture).Replace(',', '\u2009') + " Flouz";
        }
    }
}
