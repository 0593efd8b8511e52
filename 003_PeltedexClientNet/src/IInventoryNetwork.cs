/*
 * Inventory contract: snapshot, loot and refusal events come in, while move, use and destroy
 * requests go out, each naming the item by its long id.
 */
namespace Peltedex.Client.Net
{
    using System;
    using MMO.Shared.Protocol;

    /// <summary>Inventaire autoritaire, séparé du transport réel pour rester testable.</summary>
    public interface IInventoryNetwork
    {
        event Action<InventorySnapshot> InventoryChanged;
        event Action<LootReceived> LootObtained;
        event Action<InventoryRejected> InventoryRefused;

        bool SendItemMove(long itemId, ItemContainerKind toContainer, short slot);
        bool SendItemUse(long itemId);
        bool SendItemDestroy(long itemId, int quantity);
    }
}
