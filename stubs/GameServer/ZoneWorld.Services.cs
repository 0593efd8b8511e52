// Stand-in for the game server's zone server (NPC services data): a plain replacement that lets the client run; not the real server.
using System;
using System.Collections.Generic;
using MMO.Shared.Protocol;
using MMO.Shared.World;

namespace Peltedex.Stubs.GameServer
{
    /// <summary>A recipe of the workshop: what it makes from what.</summary>
    public sealed class Recipe
    {
        public int Id;
        public int Makes;
        public int RequiredLevel;
        public (int TemplateId, int Quantity)[] Needs;
    }

    /// <summary>The services' data: the service NPCs, the items they deal in, the recipes, the Spiral's favours, the notebook, the plates.</summary>
    public static partial class ZoneWorld
    {
        public const int AuctionTaxPercent = 5;
        public const long HealPrice = 30;
        public const long RespecPrice = 50;
        public const long VariantPrice = 40;
        public const long RerollPrice = 20;
        public const int SpiralMinLevel = 1;
        public const int SpiralStartKeys = 3;
        public const string PuzzleMapId = "salle-echos";

        /// <summary>The service NPCs, by map, with what they offer and their one line of greeting.</summary>
        public static readonly (NpcInfo Npc, ServiceKind Kind, string Greeting)[] ServiceNpcs =
        {
            (new NpcInfo { NpcId = "gaspard", Name = "Gaspard", Title = "Marchand", MapId = "prairie", CellX = 1, CellY = 3, Facing = 2 },
                ServiceKind.Shop, "Du pain, des potions, une lame ou deux : tout se vend, tout s'achète."),
            (new NpcInfo { NpcId = "soline", Name = "Soline", Title = "Guérisseuse", MapId = "prairie", CellX = 3, CellY = 1, Facing = 2 },
                ServiceKind.Healer, "Une égratignure ? Quelques Flouz et il n'y paraîtra plus."),
            (new NpcInfo { NpcId = "armand", Name = "Armand", Title = "Maître de réinitialisation", MapId = "prairie", CellX = 6, CellY = 8, Facing = 2 },
                ServiceKind.Respec, "Tes points te pèsent ? Je te les rends, et tes variantes de sort changent chez moi."),
            (new NpcInfo { NpcId = "berenice", Name = "Bérénice", Title = "Artisane", MapId = "bois", CellX = 2, CellY = 1, Facing = 2 },
                ServiceKind.Workshop, "L'établi est libre : l'écorce se travaille bien ici."),
            (new NpcInfo { NpcId = "ferdinand", Name = "Ferdinand", Title = "Commissaire-priseur", MapId = "bois", CellX = 9, CellY = 1, Facing = 2 },
                ServiceKind.AuctionHouse, "Les annonces de tout le serveur passent par mes mains."),
        };

        /// <summary>The item templates the services know: the starting bag's, the shop's and the workshop's. Price: a shop unit.</summary>
        public static readonly Dictionary<int, InventoryItemInfo> Templates = new Dictionary<int, InventoryItemInfo>
        {
            [1001] = new InventoryItemInfo { TemplateId = 1001, Name = "Pain de seigle", Kind = (int)ItemKind.Consumable, RequiredLevel = 1, HealHp = 25, Price = 10 },
            [1002] = new InventoryItemInfo { TemplateId = 1002, Name = "Potion de sève", Kind = (int)ItemKind.Consumable, RequiredLevel = 1, HealHp = 60, Price = 40 },
            [2001] = new InventoryItemInfo { TemplateId = 2001, Name = "Bâton de saule", Kind = (int)ItemKind.Equipment, EquipSlot = 6, RequiredLevel = 1, Price = 60, Stats = new[] { new ItemStatValue { Stat = 2, Value = 2 } } },
            [2201] = new InventoryItemInfo { TemplateId = 2201, Name = "Épée de fer", Kind = (int)ItemKind.Equipment, EquipSlot = 6, RequiredLevel = 1, Price = 150, Rarity = 1, RarityName = "Rare", Stats = new[] { new ItemStatValue { Stat = 1, Value = 5 } } },
            [2202] = new InventoryItemInfo { TemplateId = 2202, Name = "Arc de saule", Kind = (int)ItemKind.Equipment, EquipSlot = 6, RequiredLevel = 2, Price = 90, Stats = new[] { new ItemStatValue { Stat = 4, Value = 3 } } },
            [3001] = new InventoryItemInfo { TemplateId = 3001, Name = "Écorce de saule", Kind = (int)ItemKind.Material, RequiredLevel = 1, Price = 4 },
            [3101] = new InventoryItemInfo { TemplateId = 3101, Name = "Planche de saule", Kind = (int)ItemKind.Material, RequiredLevel = 1, Price = 12 },
        };

        /// <summary>What Gaspard sells, in his order.</summary>
        public static readonly int[] ShopStock = { 1001, 1002, 2201 };

        /// <summary>Bérénice's recipes, worked with the woodcutter's profession.</summary>
        public const string WorkshopProfession = "bucheron";
        public static readonly Recipe[] Recipes =
        {
            new Recipe { Id = 1, Makes = 3101, RequiredLevel = 1, Needs = new[] { (3001, 2) } },
            new Recipe { Id = 2, Makes = 2202, RequiredLevel = 2, Needs = new[] { (3101, 2), (3001, 1) } },
        };

        /// <summary>The Spiral's favours, offered three at a time in turn.</summary>
        public static readonly SpiralChoiceInfo[] SpiralFavours =
        {
            new SpiralChoiceInfo { Name = "Peau d'écorce", Description = "+10 % de points de vie.", Rarity = 0 },
            new SpiralChoiceInfo { Name = "Pas léger", Description = "+1 point de mouvement.", Rarity = 0 },
            new SpiralChoiceInfo { Name = "Œil du faucon", Description = "+1 de portée.", Rarity = 1 },
            new SpiralChoiceInfo { Name = "Sève vive", Description = "Rend 5 points de vie par tour.", Rarity = 1 },
            new SpiralChoiceInfo { Name = "Cœur de braise", Description = "+20 % de dommages.", Rarity = 2 },
        };

        /// <summary>The notebook's challenges: scope (0 the day, 1 the week), what counts them, the text, the target, the rewards.</summary>
        public static readonly (byte Scope, string Counter, string Text, int Target, long Flouz, long Xp)[] Challenges =
        {
            (0, "craft", "Fabriquer un objet à l'atelier", 1, 20, 30),
            (0, "sell", "Vendre un objet à un marchand", 2, 15, 20),
            (0, "floor", "Franchir des étages de la Spirale", 3, 30, 50),
            (1, "puzzle", "Résoudre l'énigme de la Salle des Échos", 1, 80, 120),
        };

        /// <summary>Challenges a reroll puts in place of a daily one.</summary>
        public static readonly (string Counter, string Text, int Target, long Flouz, long Xp)[] SpareChallenges =
        {
            ("buy", "Acheter un objet à un marchand", 1, 10, 15),
            ("heal", "Se faire soigner par une guérisseuse", 1, 12, 10),
        };

        /// <summary>The plates of the Salle des Échos (the last one rings the echo again and puts the plates out), the order to play, the gate.</summary>
        public static readonly PuzzlePlateInfo[] EchoPlates =
        {
            new PuzzlePlateInfo { Name = "Dalle grave", X = 2, Y = 4, Role = PuzzlePlateRole.Plate },
            new PuzzlePlateInfo { Name = "Dalle médiane", X = 5, Y = 5, Role = PuzzlePlateRole.Plate },
            new PuzzlePlateInfo { Name = "Dalle aiguë", X = 8, Y = 4, Role = PuzzlePlateRole.Plate },
            new PuzzlePlateInfo { Name = "Cloche de l'écho", X = 9, Y = 7, Role = PuzzlePlateRole.Valve },
        };
        public static readonly int[] EchoOrder = { 1, 0, 2 };
        public static readonly GridPoint EchoGate = new GridPoint(5, 9);

        /// <summary>The Salle des Échos, below the Bois d'Aubépine: its way out to the prairie is the gated exit.</summary>
        private static ZoneMap EchoRoom()
        {
            ZoneMap room = Map(PuzzleMapId, "Salle des Échos", new GridPoint(5, 1), new[]
            {
                "####.#######",
                "#..........#",
                "#..........#",
                "#..........#",
                "#..........#",
                "#..........#",
                "#..........#",
                "#..........#",
                "#..........#",
                "#####.######",
            });
            room.Exits = new[]
            {
                new MapExitInfo { CellX = 4, CellY = 0, TargetMapId = "bois" },
                new MapExitInfo { CellX = EchoGate.X, CellY = EchoGate.Y, TargetMapId = "prairie" },
            };
            room.Arrivals["bois"] = new GridPoint(4, 1);
            return room;
        }

        /// <summary>Adds the service NPCs to their maps, with their dialogue, and the Salle des Échos with its way in from the wood.</summary>
        private static void AddServices(Dictionary<string, ZoneMap> maps)
        {
            foreach ((NpcInfo npc, ServiceKind _, string greeting) in ServiceNpcs)
            {
                ZoneMap map = maps[npc.MapId];
                map.Npcs = [.. map.Npcs, npc];
                // Their own dialogue, one line: the node also offers their service.
                Dialogues[npc.NpcId] = new NpcDialogue
                {
                    Start = "accueil", Done = "accueil",
                    Lines = new Dictionary<string, DialogueLine>(StringComparer.Ordinal)
                    {
                        ["accueil"] = new DialogueLine { Text = greeting, Answers = new[] { new DialogueAnswer { Text = "Au revoir." } } }
                    }
                };
            }
            ZoneMap room = EchoRoom();
            maps[room.Id] = room;
            ZoneMap bois = maps["bois"];
            bois.Exits = [.. bois.Exits, new MapExitInfo { CellX = 5, CellY = 9, TargetMapId = room.Id }];
            bois.Arrivals[room.Id] = new GridPoint(5, 8);
        }

        /// <summary>The service an NPC offers and where it stands; None for an NPC with no service.</summary>
        public static (ServiceKind Kind, NpcInfo Npc, string Greeting) ServiceOf(string npcId)
        {
            foreach ((NpcInfo npc, ServiceKind kind, string greeting) in ServiceNpcs)
                if (npc.NpcId == npcId) return (kind, npc, greeting);
            return (ServiceKind.None, null, null);
        }

        /// <summary>A characteristic's value on a new character's sheet (Wisdom 5, the others 10), the gear left out.</summary>
        public static int StartFigure(int stat) => stat == 5 ? 5 : 10;

        /// <summary>A new item of a template, Quantity of it.</summary>
        public static InventoryItemInfo NewItem(int templateId, int quantity)
        {
            InventoryItemInfo t = Templates[templateId];
            return new InventoryItemInfo
            {
                TemplateId = t.TemplateId, Name = t.Name, Kind = t.Kind, Rarity = t.Rarity, RarityName = t.RarityName,
                EquipSlot = t.EquipSlot, RequiredLevel = t.RequiredLevel, HealHp = t.HealHp, Stats = t.Stats,
                Quantity = quantity, Container = (int)ItemContainerKind.Bag
            };
        }

        /// <summary>The one tier of variants every first spell has, reached at level 1 and not chosen yet.</summary>
        private static SpellVariantTierInfo[] FirstSpellVariants() => new[]
        {
            new SpellVariantTierInfo
            {
                Rank = 1, Level = 1, Reached = true, Chosen = 0,
                Options = new[]
                {
                    new SpellVariantOptionInfo { Name = "Concentrée", Description = "Frappe plus fort, de moins loin.", Lines = new[] { "+2 dommages", "-1 de portée" } },
                    new SpellVariantOptionInfo { Name = "Étendue", Description = "Porte plus loin.", Lines = new[] { "+1 de portée" } },
                }
            }
        };
    }
}
