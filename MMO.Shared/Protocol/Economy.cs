namespace MMO.Shared.Protocol
{
    using System;
    using MemoryPack;

    // Services de PNJ, récolte, monture, spirale, enchères.

    /// <summary>Opcode ServiceOpen.</summary>
    [MemoryPackable]
    public sealed partial class ServiceOpenRequest
    {
        public string NpcId { get; set; } = string.Empty;
    }

    /// <summary>Opcode ShopBuy : achat d'un modèle d'objet.</summary>
    [MemoryPackable]
    public sealed partial class ShopBuyRequest
    {
        public string NpcId { get; set; } = string.Empty;
        public int TemplateId { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>Opcode ShopSell : vente d'un objet possédé.</summary>
    [MemoryPackable]
    public sealed partial class ShopSellRequest
    {
        public string NpcId { get; set; } = string.Empty;
        public long ItemId { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>Opcode Respec.</summary>
    [MemoryPackable]
    public sealed partial class RespecRequest
    {
        public string NpcId { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class HealRequest
    {
        public string NpcId { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class CraftRequest
    {
        public string NpcId { get; set; } = string.Empty;
        public int RecipeId { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>Opcode SpellVariant.</summary>
    [MemoryPackable]
    public sealed partial class SpellVariantRequest
    {
        public int SpellId { get; set; }
        public byte Tier { get; set; }
        public byte Option { get; set; }
        public string NpcId { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class GatherRequest
    {
        public int NodeId { get; set; }
    }

    [MemoryPackable]
    public sealed partial class MountRequest
    {
        public bool Mount { get; set; }
    }

    [MemoryPackable]
    public sealed partial class SpiralRequest
    {
        public SpiralRequestKind Kind { get; set; }
        public int Value { get; set; }
    }

    /// <summary>Opcode AuctionBrowse. Mine : les annonces du joueur plutôt que la recherche.</summary>
    [MemoryPackable]
    public sealed partial class AuctionBrowseRequest
    {
        public string NpcId { get; set; } = string.Empty;
        public bool Mine { get; set; }
        public AuctionCategory Category { get; set; }
        /// <summary>Mots cherchés dans le nom des objets ; vide : pas de filtre.</summary>
        public string Query { get; set; } = string.Empty;
        /// <summary>Niveau requis minimal ; 0 : pas de borne.</summary>
        public short MinLevel { get; set; }
        /// <summary>Niveau requis maximal ; 0 : pas de borne.</summary>
        public short MaxLevel { get; set; }
        /// <summary>Ordre des annonces (valeur d'un tri du client, 0 : prix croissant) ; ignoré pour Mine.</summary>
        public byte Sort { get; set; }
        /// <summary>Page demandée, à partir de 0.</summary>
        public int Page { get; set; }
    }

    [MemoryPackable]
    public sealed partial class AuctionListRequest
    {
        public string NpcId { get; set; } = string.Empty;
        public long ItemId { get; set; }
        public int Quantity { get; set; }
        public long Price { get; set; }
        public int DurationHours { get; set; }
    }

    [MemoryPackable]
    public sealed partial class AuctionBuyRequest
    {
        public string NpcId { get; set; } = string.Empty;
        public long ListingId { get; set; }
    }

    [MemoryPackable]
    public sealed partial class AuctionCollectRequest
    {
        public string NpcId { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class AuctionCancelRequest
    {
        public string NpcId { get; set; } = string.Empty;
        public long ListingId { get; set; }
    }

    [MemoryPackable]
    public sealed partial class ServiceOpened
    {
        public ServiceKind Kind { get; set; }
        public string NpcId { get; set; } = string.Empty;
        /// <summary>Taxe de l'hôtel des ventes sur une mise en vente, en pourcentage.</summary>
        public int TaxPercent { get; set; }
        /// <summary>Prix d'un changement de variante de sort chez le maître de réinitialisation.</summary>
        public long VariantCost { get; set; }
        /// <summary>Recettes de l'atelier.</summary>
        public RecipeInfo[] Recipes { get; set; } = Array.Empty<RecipeInfo>();
        /// <summary>Prix du service : le soin complet (Healer), la réinitialisation (Respec) ; 0 : gratuit.</summary>
        public long Price { get; set; }
        /// <summary>Objets proposés par le marchand (Shop), Price étant le prix d'une unité.</summary>
        public InventoryItemInfo[] Items { get; set; } = Array.Empty<InventoryItemInfo>();
        /// <summary>Le métier du joueur qu'exerce l'atelier (Workshop) ; null sinon.</summary>
        public ProfessionInfo Profession { get; set; }
    }

    [MemoryPackable]
    public sealed partial class ServiceRejected
    {
        public ServiceRejectReason Reason { get; set; }
    }

    [MemoryPackable]
    public sealed partial class ServiceResult
    {
        /// <summary>La demande qui vient d'aboutir.</summary>
        public ServiceRequestKind Kind { get; set; }
    }

    [MemoryPackable]
    public sealed partial class GatherResult
    {
        public int NodeId { get; set; }
        /// <summary>None : récolte faite ; sinon, pourquoi elle est refusée.</summary>
        public GatherRejectReason Reason { get; set; }
        /// <summary>Secondes avant la repousse du point ; 0 s'il est récoltable.</summary>
        public int ReadyInSeconds { get; set; }
        public string ItemName { get; set; } = string.Empty;
        public int Quantity { get; set; }
        /// <summary>Clé du métier qui a récolté.</summary>
        public string ProfessionKey { get; set; } = string.Empty;
        public int ProfessionXp { get; set; }
        /// <summary>Niveau du métier après la récolte.</summary>
        public int ProfessionLevel { get; set; }
        public bool LeveledUp { get; set; }
    }

    [MemoryPackable]
    public sealed partial class SpiralState
    {
        /// <summary>La Spirale est ouverte sur ce serveur.</summary>
        public bool Enabled { get; set; }
        /// <summary>Le personnage a le niveau MinLevel.</summary>
        public bool Unlocked { get; set; }
        public int MinLevel { get; set; }
        /// <summary>Texte du serveur affiché en tête ; vide sinon.</summary>
        public string Info { get; set; } = string.Empty;
        public int Keys { get; set; }
        public int BestFloor { get; set; }
        public int Runs { get; set; }
        /// <summary>Modificateur de la semaine ; vide s'il n'y en a pas.</summary>
        public string ModifierName { get; set; } = string.Empty;
        public string ModifierText { get; set; } = string.Empty;
        /// <summary>Le personnage est sur le parvis, d'où l'on entre.</summary>
        public bool AtParvis { get; set; }
        public bool InRun { get; set; }
        public bool Fighting { get; set; }
        public int Floor { get; set; }
        public long FlouzEarned { get; set; }
        public int Chests { get; set; }
        /// <summary>Faveurs offertes à l'étage (une à choisir) ; vide hors d'un choix.</summary>
        public SpiralChoiceInfo[] Choices { get; set; } = Array.Empty<SpiralChoiceInfo>();
        /// <summary>Faveurs déjà prises pendant la partie.</summary>
        public SpiralBoonInfo[] Active { get; set; } = Array.Empty<SpiralBoonInfo>();
    }

    [MemoryPackable]
    public sealed partial class RhythmState
    {
        /// <summary>Jours de suite où les défis du jour ont été finis.</summary>
        public int Streak { get; set; }
        public int TotalDays { get; set; }
        /// <summary>Prochain palier de jours complets ; 0 : tous atteints.</summary>
        public int NextGoalDays { get; set; }
        public string NextGoalText { get; set; } = string.Empty;
        public string DayEffectTitle { get; set; } = string.Empty;
        /// <summary>Bonus du jour ; vide s'il n'y en a pas.</summary>
        public string DayEffectText { get; set; } = string.Empty;
        /// <summary>Défis du jour (Scope 0) et de la semaine (Scope 1).</summary>
        public RhythmChallengeInfo[] Challenges { get; set; } = Array.Empty<RhythmChallengeInfo>();
        public string DailyBonusText { get; set; } = string.Empty;
        public bool DailyBonusDone { get; set; }
        /// <summary>Prochaine remise à zéro des défis du jour, ms depuis l'epoch Unix.</summary>
        public long DailyResetUnixMs { get; set; }
        public string WeeklyBonusText { get; set; } = string.Empty;
        public bool WeeklyBonusDone { get; set; }
        public long WeeklyResetUnixMs { get; set; }
        /// <summary>Prix pour changer un défi ; 0 ou moins : impossible.</summary>
        public long RerollCost { get; set; }
        /// <summary>Donjon mis en avant ; vide s'il n'y en a pas.</summary>
        public string FeaturedDungeon { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class PuzzleState
    {
        public string MapId { get; set; } = string.Empty;
        public PuzzleKind Kind { get; set; }
        public string Title { get; set; } = string.Empty;
        /// <summary>Annonce à montrer au joueur ; vide sinon.</summary>
        public string Message { get; set; } = string.Empty;
        public PuzzlePlateInfo[] Plates { get; set; } = Array.Empty<PuzzlePlateInfo>();
        /// <summary>Dalles allumées, un bit par indice de Plates (0 à 30).</summary>
        public int LitMask { get; set; }
        public int Progress { get; set; }
        public int Total { get; set; }
        public bool Solved { get; set; }
        /// <summary>Les portes de l'énigme sont ouvertes.</summary>
        public bool PassageOpen { get; set; }
        /// <summary>Cases des portes, à plat : x0, y0, x1, y1…</summary>
        public int[] GateCells { get; set; } = Array.Empty<int>();
        /// <summary>Mélodie à rejouer : indices de Plates dans l'ordre ; vide s'il n'y a rien à jouer.</summary>
        public int[] Demo { get; set; } = Array.Empty<int>();
    }

    [MemoryPackable]
    public sealed partial class AuctionListings
    {
        public string NpcId { get; set; } = string.Empty;
        /// <summary>Réponse à une demande Mine (les annonces du joueur).</summary>
        public bool Mine { get; set; }
        public AuctionListingInfo[] Listings { get; set; } = Array.Empty<AuctionListingInfo>();
        /// <summary>Page renvoyée, à partir de 0 (le serveur la ramène dans les bornes).</summary>
        public int Page { get; set; }
        /// <summary>Annonces par page ; 0 : tout tient dans Listings.</summary>
        public int PageSize { get; set; }
        /// <summary>Annonces qui répondent à la demande, toutes pages confondues.</summary>
        public int Total { get; set; }
    }

    [MemoryPackable]
    public sealed partial class RecipeInfo
    {
        public int RecipeId { get; set; }
        public string Name { get; set; } = string.Empty;
        public RecipeIngredientInfo[] Ingredients { get; set; } = Array.Empty<RecipeIngredientInfo>();
        /// <summary>Niveau de métier requis ; 1 ou moins : aucun.</summary>
        public int RequiredLevel { get; set; }
    }

    /// <summary>Un ingrédient : Quantity requis, Owned dans le sac.</summary>
    [MemoryPackable]
    public sealed partial class RecipeIngredientInfo
    {
        public int TemplateId { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public int Owned { get; set; }
    }

    /// <summary>Une annonce ; Price pour le lot de Quantity. Mine : annonce du joueur.</summary>
    [MemoryPackable]
    public sealed partial class AuctionListingInfo
    {
        public long ListingId { get; set; }
        public int TemplateId { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public int Rarity { get; set; }
        public int RequiredLevel { get; set; }
        public ItemStatValue[] Stats { get; set; } = Array.Empty<ItemStatValue>();
        public long Price { get; set; }
        public bool Mine { get; set; }
        public AuctionState State { get; set; }
    }

    /// <summary>Faveur offerte à un étage de la Spirale.</summary>
    [MemoryPackable]
    public sealed partial class SpiralChoiceInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public byte Rarity { get; set; }
    }

    /// <summary>Faveur prise, Count fois.</summary>
    [MemoryPackable]
    public sealed partial class SpiralBoonInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int Count { get; set; }
    }

    /// <summary>Défi du carnet : Scope 0 du jour, 1 de la semaine ; Slot le désigne au serveur.</summary>
    [MemoryPackable]
    public sealed partial class RhythmChallengeInfo
    {
        public byte Scope { get; set; }
        public int Slot { get; set; }
        public string Text { get; set; } = string.Empty;
        public int Progress { get; set; }
        public int Target { get; set; }
        public bool Done { get; set; }
        public long RewardFlouz { get; set; }
        public long RewardXp { get; set; }
        public bool CanReroll { get; set; }
    }

    /// <summary>Dalle d'une énigme, en case X/Y.</summary>
    [MemoryPackable]
    public sealed partial class PuzzlePlateInfo
    {
        public string Name { get; set; } = string.Empty;
        public int X { get; set; }
        public int Y { get; set; }
        public PuzzlePlateRole Role { get; set; }
    }
}
