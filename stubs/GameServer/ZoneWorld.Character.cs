// Stand-in for the game server's zone server (character data): a plain replacement that lets the client run; not the real server.
using System;
using System.Collections.Generic;
using MMO.Shared.Protocol;

namespace Peltedex.Stubs.GameServer
{
    /// <summary>The character field's tables and rules: class spells, stat costs, gear figures, quest goals, renown.</summary>
    public static partial class ZoneWorld
    {
        /// <summary>Stat ids of the sheet's figures (ItemStatValue.Stat), in the order of PointCosts.</summary>
        public static readonly int[] SheetStats = { 1, 2, 3, 4, 5, 7 };

        /// <summary>Points a characteristic point costs below 100, by SheetStats index; above, each hundred adds that much (Vitality stays at 1).</summary>
        private static readonly int[] BaseCosts = { 1, 1, 1, 1, 3, 1 };

        public const int TenantMinLevel = 20;

        /// <summary>Where each quest leads: its map, goal cell and the place's name.</summary>
        public static readonly Dictionary<string, (string MapId, int X, int Y, string Label)> QuestGoals = new Dictionary<string, (string, int, int, string)>
        {
            ["premiers-pas"] = ("prairie", 6, 2, "Maëlle"),
            ["q04"] = ("bois", 4, 8, "Aubépine"),
        };

        /// <summary>Each class's spells, its first one with id 1 (3 AP, range 1 to 4, as the fights expect); the last is learnt at level 4.</summary>
        private static SpellBookEntry[] ClassSpells(string classId) => classId switch
        {
            "chevalier" => new[]
            {
                Spell(1, "Frappe du bouclier", "terre", "Un coup de bouclier qui repousse l'ennemi.", 3, 1, 4, "8 à 12 dommages"),
                Spell(2, "Cri de défi", "terre", "Attire la colère des ennemis proches.", 2, 0, 0, "Provoque les ennemis à 2 cases"),
                Spell(3, "Charge", "neutre", "Fonce sur l'ennemi.", 4, 2, 4, "10 à 14 dommages"),
            },
            "archer" => new[]
            {
                Spell(1, "Flèche vive", "air", "Une flèche tirée de loin.", 3, 1, 4, "8 à 12 dommages"),
                Spell(2, "Flèche lourde", "terre", "Une flèche lente qui repousse.", 4, 2, 6, "10 à 13 dommages"),
                Spell(3, "Piège à loup", "neutre", "Un piège posé au sol.", 3, 1, 3, "6 à 9 dommages"),
            },
            "pretresse" => new[]
            {
                Spell(1, "Lumière douce", "eau", "Rend des points de vie à un allié.", 3, 0, 4, "Rend 8 à 12 PV"),
                Spell(2, "Éclat sacré", "feu", "Une lueur qui brûle l'ombre.", 3, 1, 3, "7 à 11 dommages"),
                Spell(3, "Voile", "eau", "Un voile qui protège un allié.", 2, 0, 3, "Bouclier de 15"),
            },
            _ => new[]
            {
                Spell(1, "Étincelle", "feu", "Une petite gerbe de feu.", 3, 1, 4, "8 à 12 dommages"),
                Spell(2, "Gel", "eau", "Un souffle glacé qui ralentit.", 3, 1, 5, "6 à 9 dommages"),
                Spell(3, "Foudre", "air", "Un éclair venu du ciel.", 5, 2, 6, "14 à 18 dommages"),
            },
        };

        private static SpellBookEntry Spell(int id, string name, string element, string text, int ap, int min, int max, string effect) => new SpellBookEntry
        {
            SpellId = id, Name = name, Element = element, Description = text, Known = id < 3, UnlockLevel = id < 3 ? 1 : 4,
            ApCost = ap, MinRange = min, MaxRange = max, Rank = id < 3 ? 1 : 0, RankCount = 3, NextRankLevel = 5,
            EffectLines = new[] { effect }, Variants = id == 1 ? FirstSpellVariants() : Array.Empty<SpellVariantTierInfo>()
        };

        /// <summary>Price of the next point of the stat (SheetStats index) at this value.</summary>
        public static int PointCost(int index, int value) => index == 0 ? 1 : BaseCosts[index] * Math.Min(5, 1 + value / 100);

        public static int Figure(CharacterSheet sheet, int stat) => stat switch
        {
            1 => sheet.Vitality, 2 => sheet.Strength, 3 => sheet.Intelligence, 4 => sheet.Agility, 5 => sheet.Wisdom, 7 => sheet.Chance, _ => 0
        };

        public static void AddToFigure(CharacterSheet sheet, int stat, int delta)
        {
            switch (stat)
            {
                case 1: sheet.Vitality += delta; break;
                case 2: sheet.Strength += delta; break;
                case 3: sheet.Intelligence += delta; break;
                case 4: sheet.Agility += delta; break;
                case 5: sheet.Wisdom += delta; break;
                case 7: sheet.Chance += delta; break;
            }
        }

        /// <summary>Recomputes the prices of the next point of each stat from the figures.</summary>
        public static void UpdateCosts(CharacterSheet sheet)
        {
            var costs = new int[SheetStats.Length];
            for (int i = 0; i < costs.Length; i++)
                costs[i] = PointCost(i, Figure(sheet, SheetStats[i]));
            sheet.PointCosts = costs;
        }

        /// <summary>Adds (sign 1) or takes off (sign -1) an item's stats on the sheet's figures.</summary>
        public static void Wear(CharacterSheet sheet, InventoryItemInfo item, int sign)
        {
            foreach (ItemStatValue stat in item.Stats)
                AddToFigure(sheet, stat.Stat, sign * stat.Value);
        }

        /// <summary>The worn items' stats added up, by stat id.</summary>
        public static ItemStatValue[] GearBonuses(InventorySnapshot inventory)
        {
            var totals = new SortedDictionary<int, int>();
            foreach (InventoryItemInfo item in inventory.Items)
                if (item.Container == (int)ItemContainerKind.Equipment)
                    foreach (ItemStatValue stat in item.Stats)
                        totals[stat.Stat] = totals.GetValueOrDefault(stat.Stat) + stat.Value;
            var list = new List<ItemStatValue>();
            foreach (KeyValuePair<int, int> pair in totals)
                list.Add(new ItemStatValue { Stat = pair.Key, Value = pair.Value });
            return list.ToArray();
        }

        /// <summary>A new character's renown: its known spells, the rabbits and the two places.</summary>
        private static RenownEntry[] Renown(Character character)
        {
            var entries = new List<RenownEntry>();
            foreach (SpellBookEntry spell in character.Sheet.Spells)
                if (spell.Known)
                    entries.Add(new RenownEntry { Domain = "sort-" + spell.SpellId, Label = spell.Name, Kind = RenownDomainKind.Spell, Element = spell.Element, Level = spell.SpellId == 1 ? 22 : 6, Permille = 400 });
            entries.Add(new RenownEntry { Domain = "lapin", Label = "Lapin des saules", Kind = RenownDomainKind.Bestiary, Element = "terre", Level = 3, Permille = 150 });
            entries.Add(new RenownEntry { Domain = "prairie", Label = "Prairie des Saules", Kind = RenownDomainKind.Zone, Element = "air", Level = 12, Permille = 700 });
            entries.Add(new RenownEntry { Domain = "bois", Label = "Bois d'Aubépine", Kind = RenownDomainKind.Zone, Element = "terre", Level = 1, Permille = 0 });
            return entries.ToArray();
        }

        public static RenownEntry Worn(Character character) =>
            character.Renown == null ? null : Array.Find(character.Renown, entry => entry.Domain == character.RenownWorn);

        public static long RenownPoints(RenownEntry entry) => entry.Level * 1000L + entry.Permille;
    }
}
