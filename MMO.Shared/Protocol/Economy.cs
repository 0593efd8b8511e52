namespace MMO.Shared.Protocol
{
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

    /// <summary>Opcode AuctionBrowse.</summary>
    [MemoryPackable]
    public sealed partial class AuctionBrowseRequest
    {
        public string NpcId { get; set; } = string.Empty;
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
    public sealed partial class ServiceOpened
    {
    }

    [MemoryPackable]
    public sealed partial class ServiceRejected
    {
    }

    [MemoryPackable]
    public sealed partial class ServiceResult
    {
    }

    [MemoryPackable]
    public sealed partial class GatherResult
    {
    }

    [MemoryPackable]
    public sealed partial class SpiralState
    {
    }

    [MemoryPackable]
    public sealed partial class RhythmState
    {
    }

    [MemoryPackable]
    public sealed partial class PuzzleState
    {
    }

    [MemoryPackable]
    public sealed partial class AuctionListings
    {
    }
}
