namespace MMO.Shared.Protocol
{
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

    [MemoryPackable]
    public sealed partial class InventorySnapshot
    {
    }

    [MemoryPackable]
    public sealed partial class LootReceived
    {
    }

    [MemoryPackable]
    public sealed partial class InventoryRejected
    {
    }
}
