namespace MMO.Shared.Protocol
{
    using System;
    using MemoryPack;

    // Inventaire.

    [MemoryPackable]
    public sealed partial class ItemMoveRequest
    {
        public long ItemId { get; set; }
        public ItemContainerKind ToContainer { get; set; }
        public short Slot { get; set; }
    }

    [MemoryPackable]
    public sealed partial class ItemUseRequest
    {
        public long ItemId { get; set; }
    }

    [MemoryPackable]
    public sealed partial class ItemDestroyRequest
    {
        public long ItemId { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>
    /// Un objet possédé. Kind porte la valeur d'un ItemKind, Container celle d'un
    /// ItemContainerKind ; Slot est sa place dans ce conteneur, EquipSlot l'emplacement
    /// d'équipement qu'il occupe une fois porté.
    /// </summary>
    [MemoryPackable]
    public sealed partial class InventoryItemInfo
    {
        public long ItemId { get; set; }
        public int TemplateId { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public int Rarity { get; set; }
        /// <summary>Nom de la rareté affiché ; vide pour la rareté commune.</summary>
        public string RarityName { get; set; } = string.Empty;
        public int Kind { get; set; }
        public int Container { get; set; }
        public int Slot { get; set; }
        public int EquipSlot { get; set; }
        public int RequiredLevel { get; set; }
        public ItemStatValue[] Stats { get; set; } = Array.Empty<ItemStatValue>();
        /// <summary>Panoplie de l'objet ; null s'il n'en fait pas partie.</summary>
        public ItemSetInfo Set { get; set; }
        /// <summary>PV rendus à l'usage (consommable) ; 0 sinon.</summary>
        public int HealHp { get; set; }
        /// <summary>Modèle de monture d'un objet de selle ; vide sinon.</summary>
        public string MountModel { get; set; } = string.Empty;
        /// <summary>Prix d'une unité chez un marchand (ServiceOpened.Items) ; 0 ailleurs.</summary>
        public long Price { get; set; }
    }

    /// <summary>Une caractéristique et sa valeur (négative pour un malus).</summary>
    [MemoryPackable]
    public sealed partial class ItemStatValue
    {
        public int Stat { get; set; }
        public int Value { get; set; }
    }

    /// <summary>Panoplie : Worn pièces portées sur Total, et les bonus par nombre de pièces.</summary>
    [MemoryPackable]
    public sealed partial class ItemSetInfo
    {
        public string Name { get; set; } = string.Empty;
        public int Worn { get; set; }
        public int Total { get; set; }
        public ItemSetPieceInfo[] Pieces { get; set; } = Array.Empty<ItemSetPieceInfo>();
        public ItemSetTierInfo[] Tiers { get; set; } = Array.Empty<ItemSetTierInfo>();
    }

    [MemoryPackable]
    public sealed partial class ItemSetPieceInfo
    {
        public string Name { get; set; } = string.Empty;
        public bool Worn { get; set; }
    }

    /// <summary>Bonus d'une panoplie à partir de Pieces pièces portées.</summary>
    [MemoryPackable]
    public sealed partial class ItemSetTierInfo
    {
        public int Pieces { get; set; }
        public ItemStatValue[] Stats { get; set; } = Array.Empty<ItemStatValue>();
    }

    [MemoryPackable]
    public sealed partial class LootItemInfo
    {
        public int TemplateId { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public int Rarity { get; set; }
    }

    [MemoryPackable]
    public sealed partial class InventorySnapshot
    {
        public long Flouz { get; set; }
        public int BagSize { get; set; }
        public InventoryItemInfo[] Items { get; set; } = Array.Empty<InventoryItemInfo>();
    }

    /// <summary>Butin reçu ; Lost objets n'ont pas trouvé place dans le sac.</summary>
    [MemoryPackable]
    public sealed partial class LootReceived
    {
        public long Flouz { get; set; }
        public LootItemInfo[] Items { get; set; } = Array.Empty<LootItemInfo>();
        public int Lost { get; set; }
    }

    [MemoryPackable]
    public sealed partial class InventoryRejected
    {
        public InventoryRejectReason Reason { get; set; }
    }
}
