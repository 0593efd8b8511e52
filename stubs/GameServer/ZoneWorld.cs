// Stand-in for the game server's zone server (world data): a plain replacement that lets the client run; not the real server.
using System;
using System.Collections.Generic;
using MMO.Shared.Protocol;
using MMO.Shared.World;

namespace Peltedex.Stubs.GameServer
{
    /// <summary>One map of the stand-in world: its grid, exits and what stands on it. Read-only once built.</summary>
    public sealed class ZoneMap
    {
        public string Id;
        public string Name;
        public MapGrid Grid;
        public PathFinder Finder;
        public GridPoint Spawn;
        /// <summary>Cell of this map where one arrives from the map of the key.</summary>
        public Dictionary<string, GridPoint> Arrivals = new Dictionary<string, GridPoint>();
        public MapExitInfo[] Exits = Array.Empty<MapExitInfo>();
        public NpcInfo[] Npcs = Array.Empty<NpcInfo>();
        public MonsterGroupInfo[] Groups = Array.Empty<MonsterGroupInfo>();
        public ResourceNodeInfo[] Nodes = Array.Empty<ResourceNodeInfo>();

        public MapLayout Layout() => new MapLayout
        {
            MapId = Id, Name = Name, Width = Grid.Width, Height = Grid.Height,
            Cells = Grid.CopyCells(), Hash = Grid.ComputeHash(), Exits = Exits
        };

        public MapExitInfo ExitAt(GridPoint cell) =>
            Array.Find(Exits, exit => exit.CellX == cell.X && exit.CellY == cell.Y);
    }

    /// <summary>The maps of the stand-in world and what a new character starts with.</summary>
    public static partial class ZoneWorld
    {
        public static Dictionary<string, ZoneMap> CreateMaps()
        {
            // '.' floor, '#' obstacle, 'o' low obstacle; 12 × 10 each.
            ZoneMap prairie = Map("prairie", "Prairie des Saules", new GridPoint(3, 7), new[]
            {
                "##..........",
                "#...........",
                "....##......",
                "....##...o..",
                "............",
                "..o.........",
                "........#...",
                "........#...",
                "............",
                "..........##",
            });
            prairie.Exits = new[] { new MapExitInfo { CellX = 11, CellY = 4, TargetMapId = "bois" } };
            prairie.Arrivals["bois"] = new GridPoint(10, 4);
            prairie.Npcs = new[]
            {
                new NpcInfo { NpcId = "maelle", Name = "Maëlle", Title = "Bergère", MapId = "prairie", CellX = 6, CellY = 2, Facing = 2, Icon = NpcIcon.Exclamation }
            };
            prairie.Groups = new[]
            {
                new MonsterGroupInfo
                {
                    GroupId = "prairie-lapins", MapId = "prairie", CellX = 9, CellY = 7,
                    Members = new[]
                    {
                        new MonsterMemberInfo { Name = "Lapin des saules", Key = "lapin", Level = 2, SizeHundredths = 100 },
                        new MonsterMemberInfo { Name = "Lapin des saules", Key = "lapin", Level = 1, SizeHundredths = 90 },
                    }
                }
            };
            prairie.Nodes = new[]
            {
                new ResourceNodeInfo { NodeId = 1, Name = "Saule", Resource = "saule", Profession = "bucheron", RequiredLevel = 1, CellX = 1, CellY = 8 },
                new ResourceNodeInfo { NodeId = 3, Name = "Chêne", Resource = "chene", Profession = "bucheron", RequiredLevel = 5, CellX = 2, CellY = 6 }
            };

            ZoneMap bois = Map("bois", "Bois d'Aubépine", new GridPoint(1, 5), new[]
            {
                "###.....####",
                "#.....#....#",
                "#..##......#",
                "...##...o...",
                "............",
                "............",
                "#.....##...#",
                "#.....##...#",
                "#..........#",
                "####....####",
            });
            bois.Exits = new[] { new MapExitInfo { CellX = 0, CellY = 5, TargetMapId = "prairie" } };
            bois.Arrivals["prairie"] = new GridPoint(1, 5);
            bois.Groups = new[]
            {
                new MonsterGroupInfo
                {
                    GroupId = "bois-sangliers", MapId = "bois", CellX = 9, CellY = 4,
                    Members = new[] { new MonsterMemberInfo { Name = "Sanglier roux", Key = "sanglier", Level = 4, SizeHundredths = 120 } }
                }
            };
            bois.Nodes = new[]
            {
                new ResourceNodeInfo { NodeId = 2, Name = "Aubépine", Resource = "aubepine", Profession = "herboriste", RequiredLevel = 1, CellX = 4, CellY = 8 }
            };

            var maps = new Dictionary<string, ZoneMap>(StringComparer.Ordinal) { [prairie.Id] = prairie, [bois.Id] = bois };
            AddServices(maps);
            return maps;
        }

        private static ZoneMap Map(string id, string name, GridPoint spawn, string[] rows)
        {
            MapGrid grid = MapGrid.FromRows(rows);
            return new ZoneMap { Id = id, Name = name, Grid = grid, Finder = new PathFinder(grid), Spawn = spawn };
        }

        // ---- The character's zone state: made on its first entry, then kept on it for the server's lifetime ----

        public static int MaxHp(int level) => 45 + 5 * level;

        public static long ExperienceFloor(int level) => 50L * level * (level - 1);

        /// <summary>
        /// Adds the experience to the sheet and passes the levels it reaches, 5 points each and the spells they unlock;
        /// true if one was; under the state's lock.
        /// </summary>
        public static bool AddExperience(Character character, long gained)
        {
            CharacterSheet sheet = character.Sheet;
            sheet.Experience += gained;
            bool leveledUp = false;
            while (sheet.Experience >= sheet.ExperienceNext)
            {
                character.Level++;
                sheet.Level = character.Level;
                sheet.ExperienceFloor = ExperienceFloor(character.Level);
                sheet.ExperienceNext = ExperienceFloor(character.Level + 1);
                sheet.CapitalPoints += 5;
                foreach (SpellBookEntry spell in sheet.Spells)
                    if (!spell.Known && spell.UnlockLevel <= character.Level)
                        (spell.Known, spell.Rank) = (true, 1);
                leveledUp = true;
            }
            return leveledUp;
        }

        /// <summary>Gives a character entering the zone for the first time its sheet, bag, quests and life.</summary>
        public static void Prepare(Character character)
        {
            if (character.Sheet != null) return;
            character.Sheet = Sheet(character);
            character.Inventory = Inventory();
            character.Quests = Quests();
            character.Renown = Renown(character);
            foreach (InventoryItemInfo item in character.Inventory.Items)
                if (item.Container == (int)ItemContainerKind.Equipment) Wear(character.Sheet, item, 1);
            character.Sheet.GearBonuses = GearBonuses(character.Inventory);
            character.Hp = MaxHp(character.Level);
            character.NextItemId = 100;
        }

        public static EntityInfo Entity(Character character, GridPoint cell) => new EntityInfo
        {
            EntityId = character.Id, Name = character.Name, Kind = EntityKind.Player, ClassId = character.ClassId,
            Level = character.Level, CurrentHp = character.Hp, MapId = character.MapId,
            CellX = cell.X, CellY = cell.Y, Facing = character.Facing,
            Appearance = new AppearanceInfo
            {
                Face = Byte(character.Appearance?.Face), Hair = Byte(character.Appearance?.Hair),
                SkinTone = Byte(character.Appearance?.SkinTone), HairColor = Byte(character.Appearance?.HairColor),
                OutfitColor = Byte(character.Appearance?.OutfitColor)
            },
            Mount = character.Mount, RenownTier = (byte)RenownTiers.TierOf(Worn(character)?.Level ?? 0),
            RenownElement = Worn(character)?.Element ?? string.Empty,
            Guild = character.Guild, GuildEmblem = character.GuildEmblem, GuildColor = character.GuildColor
        };

        private static byte Byte(int? value) => (byte)Math.Clamp(value ?? 0, 0, 255);

        public static EntityVitals Vitals(Character character) => new EntityVitals
        {
            Hp = character.Hp, MaxHp = MaxHp(character.Level), Level = character.Level,
            Experience = character.Sheet.Experience
        };

        private static CharacterSheet Sheet(Character character)
        {
            int level = character.Level;
            return new CharacterSheet
            {
                Level = level, Experience = ExperienceFloor(level), ExperienceFloor = ExperienceFloor(level),
                ExperienceNext = ExperienceFloor(level + 1), CapitalPoints = 5 * level,
                Vitality = 10, Strength = 10, Intelligence = 10, Chance = 10, Agility = 10, Wisdom = 5,
                PointCosts = new[] { 1, 1, 1, 1, 3, 1 },
                Professions = new[]
                {
                    new ProfessionInfo { Key = "bucheron", Name = "Bûcheron", Level = 1, Experience = 0, Next = 50 },
                    new ProfessionInfo { Key = "herboriste", Name = "Herboriste", Level = 1, Experience = 0, Next = 50 },
                },
                Spells = ClassSpells(character.ClassId)
            };
        }

        private static InventorySnapshot Inventory() => new InventorySnapshot
        {
            Flouz = 120, BagSize = 30,
            Items = new[]
            {
                new InventoryItemInfo { ItemId = 1, TemplateId = 1001, Name = "Pain de seigle", Quantity = 5, Kind = (int)ItemKind.Consumable, Container = (int)ItemContainerKind.Bag, Slot = 0, RequiredLevel = 1, HealHp = 25 },
                new InventoryItemInfo { ItemId = 2, TemplateId = 3001, Name = "Écorce de saule", Quantity = 3, Kind = (int)ItemKind.Material, Container = (int)ItemContainerKind.Bag, Slot = 1, RequiredLevel = 1 },
                new InventoryItemInfo
                {
                    ItemId = 3, TemplateId = 2001, Name = "Bâton de saule", Quantity = 1, Kind = (int)ItemKind.Equipment,
                    Container = (int)ItemContainerKind.Equipment, Slot = 6, EquipSlot = 6, RequiredLevel = 1,
                    Stats = new[] { new ItemStatValue { Stat = 2, Value = 2 } }
                },
                new InventoryItemInfo
                {
                    ItemId = 4, TemplateId = 2002, Name = "Coiffe de laine", Quantity = 1, Kind = (int)ItemKind.Equipment,
                    Container = (int)ItemContainerKind.Bag, Slot = 2, EquipSlot = 0, RequiredLevel = 1,
                    Stats = new[] { new ItemStatValue { Stat = 1, Value = 10 }, new ItemStatValue { Stat = 5, Value = 2 } }
                },
                new InventoryItemInfo
                {
                    ItemId = 5, TemplateId = 2003, Name = "Amulette d'aubépine", Quantity = 1, Kind = (int)ItemKind.Equipment,
                    Container = (int)ItemContainerKind.Bag, Slot = 3, EquipSlot = 2, RequiredLevel = 6, Rarity = 1, RarityName = "Peu commun",
                    Stats = new[] { new ItemStatValue { Stat = 3, Value = 8 } }
                },
                new InventoryItemInfo
                {
                    ItemId = 6, TemplateId = 2101, Name = "Selle de bouquetin", Quantity = 1, Kind = (int)ItemKind.Equipment,
                    Container = (int)ItemContainerKind.Bag, Slot = 4, EquipSlot = 7, RequiredLevel = 1, MountModel = "bouquetin"
                },
            }
        };

        /// <summary>A new character's quest log: empty, Maëlle's « ! » offering the first quest.</summary>
        private static QuestSnapshot Quests() => new QuestSnapshot
        {
            Markers = new[] { new QuestMarkerInfo { NpcId = "maelle", Marker = NpcMarker.Ready } },
            NextMainLevel = 3, CompletedCount = 0, TotalCount = 2
        };

        /// <summary>A quest as an NPC's line gives it (DialogueLine.Gives), at its first step; null for an unknown id.</summary>
        public static QuestInfo NewQuest(string questId) => questId switch
        {
            "premiers-pas" => new QuestInfo
            {
                QuestId = "premiers-pas", Title = "Premiers pas", Summary = "Maëlle, la bergère, cherche de l'aide.",
                Level = 1, State = QuestStatus.Active, Main = true, Tracked = true, StepIndex = 0, StepCount = 2,
                StepText = "Parler à Maëlle dans la Prairie des Saules"
            },
            "q04" => new QuestInfo
            {
                QuestId = "q04", Title = "Brins d'aubépine", Summary = "L'herboriste du hameau manque d'aubépine pour ses tisanes.",
                Level = 1, State = QuestStatus.Active, StepIndex = 0, StepCount = 1,
                StepText = "Cueillir de l'aubépine dans le Bois d'Aubépine", Goal = 1
            },
            _ => null
        };
    }
}
