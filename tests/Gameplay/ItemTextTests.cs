/*
 * Checks ItemText formatting: stat lines, rarity class names, stat comparisons between two item
 * stat lists, equipment tooltips, the active set tier and Flouz amounts. Every call is static, so
 * the tests share no state.
 */
using MMO.Shared.Protocol;
using Peltedex.Client.Gameplay.ViewModels;
using Xunit;

namespace Peltedex.Client.Tests.Gameplay
{
    public sealed class ItemTextTests
    {
        static ItemStatValue Stat(int stat, int value) => new ItemStatValue { Stat = stat, Value = value };

        [Fact]
        public void Stat_lines_carry_a_true_minus_and_a_percent_for_resistances()
        {
            // Stat 2 reads Force, a negative value uses the Unicode minus sign, and resistance
            // stat 10 gets a percent sign. An unknown stat id shows "?" and an out-of-range rarity
            // falls back to rarity-0.
            Assert.Equal("+12 Force", ItemText.StatLine(2, 12));
            Assert.Equal("−5 % Résistance Feu", ItemText.StatLine(10, -5));
            Assert.Equal("+1 ?", ItemText.StatLine(99, 1));
            Assert.Equal("rarity-0", ItemText.RarityClass(7));
        }

        [Fact]
        public void Comparing_sums_each_stat_and_keeps_only_the_differences_by_stat_id()
        {
            // The first list sums stat 2 to 10 + 2 = 12 and has stat 1 at 5, while the second has
            // stat 2 at 12 and stat 17 at 1. Stat 2 cancels out. Stat 1 gives +5 and stat 17 gives
            // −1, listed by stat id, so the sign is first list minus second.
            var deltas = ItemText.Compare(new[] { Stat(2, 10), Stat(1, 5), Stat(2, 2) }, new[] { Stat(2, 12), Stat(17, 1) });

            Assert.Equal(new[] { "+5 Vitalité", "−1 PA" }, deltas.ConvertAll(d => d.Text));
            Assert.Equal(new[] { 1, -1 }, deltas.ConvertAll(d => d.Sign));
            // Identical lists give a single row that reads "Aucune différence".
            Assert.Equal("Aucune différence", Assert.Single(ItemText.Compare(new[] { Stat(3, 4) }, new[] { Stat(3, 4) })).Text);
        }

        [Fact]
        public void An_equipment_tooltip_leads_with_its_rarity_then_its_slot_and_stats()
        {
            var item = new InventoryItemInfo
            {
                ItemId = 1, TemplateId = 45, Name = "Épée d'hinge", RarityName = "Rare", Rarity = 2, Quantity = 1,
                EquipSlot = 6, RequiredLevel = 12, Stats = new[] { Stat(2, 8) }
            };

            // The tooltip lists the rarity name first, then the slot name for slot 6 with the
            // required level, then one line per stat.
            TooltipModel tooltip = ItemText.Tooltip(item);

            Assert.Equal("Épée d'hinge", tooltip.Title);
            Assert.Equal("rarity-2", tooltip.RarityClass);
            Assert.Equal(new[] { "Rare", "Arme · niveau 12", "+8 Force" }, tooltip.Lines);
        }

        [Fact]
        public void The_active_set_tier_is_the_highest_reached()
        {
            var set = new ItemSetInfo
            {
                Name = "Panoplie du Bouleau", Worn = 5, Total = 6,
                Tiers = new[] { new ItemSetTierInfo { Pieces = 2 }, new ItemSetTierInfo { Pieces = 4 }, new ItemSetTierInfo { Pieces = 6 } }
            };
            // Five worn pieces reach the 2 and 4 tiers but not 6, so 4 is active. One piece
            // reaches none, which gives 0.
            Assert.Equal(4, ItemText.ActiveTier(set));
            set.Worn = 1;
            Assert.Equal(0, ItemText.ActiveTier(set));
        }

        [Fact]
        public void Flouz_amounts_are_grouped_by_thin_spaces()
        {
            // Thousands are grouped with thin spaces (U+2009), and zero prints as a plain 0.
            Assert.Equal("1\u2009234\u2009567 Flouz", ItemText.Flouz(1234567));
            Assert.Equal("0 Flouz", ItemText.Flouz(0));
        }
    }
}
