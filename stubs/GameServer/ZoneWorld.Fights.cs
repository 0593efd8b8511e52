// Stand-in for the game server's zone server (fight data): a plain replacement that lets the client run; not the real server.
using System;
using System.Collections.Generic;
using MMO.Shared.Protocol;
using MMO.Shared.World;

namespace Peltedex.Stubs.GameServer
{
    /// <summary>A monster's fight figures, by model key.</summary>
    public sealed class MonsterFigures
    {
        public string Archetype = string.Empty;
        public int BaseHp, HpPerLevel, ActionPoints, MovementPoints;
        public int AttackSpellId, AttackAp, AttackMin, AttackMax; // a hit in reach (1 cell)
        public int LootTemplateId;
        public string LootName = string.Empty;
    }

    /// <summary>What a spell does in a fight beyond its spell-book entry (costs and ranges come from the sheet).</summary>
    public sealed class SpellFigures
    {
        public int DamageMin, DamageMax;
        public bool LineOfSight = true, InLine;
        public FightTargetKind Target = FightTargetKind.Enemy;
        public FightAreaShape AreaShape = FightAreaShape.Single;
        public int AreaSize;
    }

    public static partial class ZoneWorld
    {
        public const int FighterActionPoints = 6;
        public const int FighterMovementPoints = 3;
        public const int PlacementSeconds = 30;
        public const int TurnSeconds = 30;

        /// <summary>Experience a defeated monster gives, per level.</summary>
        public const int ExperiencePerMonsterLevel = 40;

        private static readonly Dictionary<string, MonsterFigures> Monsters = new Dictionary<string, MonsterFigures>(StringComparer.Ordinal)
        {
            ["lapin"] = new MonsterFigures
            {
                BaseHp = 6, HpPerLevel = 5, ActionPoints = 4, MovementPoints = 3,
                AttackSpellId = 10001, AttackAp = 3, AttackMin = 2, AttackMax = 4, LootTemplateId = 3201, LootName = "Poil de lapin"
            },
            ["sanglier"] = new MonsterFigures
            {
                Archetype = "brute", BaseHp = 10, HpPerLevel = 6, ActionPoints = 5, MovementPoints = 3,
                AttackSpellId = 10002, AttackAp = 4, AttackMin = 5, AttackMax = 8, LootTemplateId = 3202, LootName = "Défense de sanglier"
            },
        };

        private static readonly MonsterFigures DefaultMonster = new MonsterFigures
        {
            BaseHp = 8, HpPerLevel = 5, ActionPoints = 4, MovementPoints = 3,
            AttackSpellId = 10000, AttackAp = 3, AttackMin = 2, AttackMax = 5
        };

        private static readonly Dictionary<int, SpellFigures> Spells = new Dictionary<int, SpellFigures>
        {
            [1] = new SpellFigures { DamageMin = 8, DamageMax = 12 },
        };

        private static readonly SpellFigures DefaultSpell = new SpellFigures { DamageMin = 5, DamageMax = 9 };

        /// <summary>Start cells of each group's fights: the player's side, then one per monster in the group's order.</summary>
        private static readonly Dictionary<string, (GridPoint[] Players, GridPoint[] Monsters)> Placements =
            new Dictionary<string, (GridPoint[], GridPoint[])>(StringComparer.Ordinal)
            {
                ["prairie-lapins"] = (new[] { new GridPoint(4, 5), new GridPoint(4, 4), new GridPoint(3, 6) },
                    new[] { new GridPoint(9, 5), new GridPoint(10, 8) }),
                ["bois-sangliers"] = (new[] { new GridPoint(4, 4), new GridPoint(4, 5), new GridPoint(3, 4) },
                    new[] { new GridPoint(9, 4) }),
            };

        public static MonsterFigures Monster(string key) =>
            key != null && Monsters.TryGetValue(key, out MonsterFigures figures) ? figures : DefaultMonster;

        public static SpellFigures Spell(int spellId) =>
            Spells.TryGetValue(spellId, out SpellFigures figures) ? figures : DefaultSpell;

        /// <summary>The group's start cells; false for a group that does not fight.</summary>
        public static bool TryPlacement(string groupId, out (GridPoint[] Players, GridPoint[] Monsters) cells) =>
            Placements.TryGetValue(groupId, out cells);
    }
}
