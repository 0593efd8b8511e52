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

    /// <summary>
    /// What a spell does in a fight beyond its spell-book entry (costs and ranges come from the sheet): damage to the
    /// enemies in its area, or, aimed at an ally, life back and the status to the allies there; a self spell's status
    /// goes to the enemies around.
    /// </summary>
    public sealed class SpellFigures
    {
        public int DamageMin, DamageMax, HealMin, HealMax;
        public FightStatusKind? Status;
        public int StatusValue;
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

        /// <summary>Each class's spells by id, as their sheet entries in <c>ZoneWorld.Character.cs</c> tell them.</summary>
        private static readonly Dictionary<(string ClassId, int SpellId), SpellFigures> Spells = new Dictionary<(string, int), SpellFigures>
        {
            [("chevalier", 1)] = new SpellFigures { DamageMin = 8, DamageMax = 12 },
            [("chevalier", 2)] = new SpellFigures { Target = FightTargetKind.Self, AreaShape = FightAreaShape.Circle, AreaSize = 2, Status = FightStatusKind.Taunt },
            [("chevalier", 3)] = new SpellFigures { DamageMin = 10, DamageMax = 14 },
            [("archer", 1)] = new SpellFigures { DamageMin = 8, DamageMax = 12 },
            [("archer", 2)] = new SpellFigures { DamageMin = 10, DamageMax = 13 },
            [("archer", 3)] = new SpellFigures { DamageMin = 6, DamageMax = 9, Target = FightTargetKind.Cell },
            [("pretresse", 1)] = new SpellFigures { HealMin = 8, HealMax = 12, Target = FightTargetKind.Ally },
            [("pretresse", 2)] = new SpellFigures { DamageMin = 7, DamageMax = 11 },
            [("pretresse", 3)] = new SpellFigures { Target = FightTargetKind.Ally, Status = FightStatusKind.Shield, StatusValue = 15 },
            [("sorcier", 1)] = new SpellFigures { DamageMin = 8, DamageMax = 12 },
            [("sorcier", 2)] = new SpellFigures { DamageMin = 6, DamageMax = 9 },
            [("sorcier", 3)] = new SpellFigures { DamageMin = 14, DamageMax = 18 },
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

        public static SpellFigures Spell(string classId, int spellId) =>
            Spells.TryGetValue((classId, spellId), out SpellFigures figures) ? figures : DefaultSpell;

        /// <summary>The group's start cells; false for a group that does not fight.</summary>
        public static bool TryPlacement(string groupId, out (GridPoint[] Players, GridPoint[] Monsters) cells) =>
            Placements.TryGetValue(groupId, out cells);
    }
}
