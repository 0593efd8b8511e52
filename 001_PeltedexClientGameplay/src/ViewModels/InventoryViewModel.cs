using System;
using System.Collections.Generic;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>Which actions the selected item offers (server still validates, §8.3).</summary>
    public readonly struct InventoryActions
    {
        public InventoryActions(bool canEquip, bool canUnequip, bool canUse, bool canDestroy)
        {
            CanEquip = canEquip;
            CanUnequip = canUnequip;
            CanUse = canUse;
            CanDestroy = canDestroy;
        }

        public bool CanEquip { get; }
        public bool CanUnequip { get; }
        public bool CanUse { get; }
        public bool CanDestroy { get; }
    }

    /// <summary>
    /// Mirror of the server inventory (§8.3) plus which item the player selected. The server is
    /// authoritative (§7.1): the local mirror only drives the display and the buttons.
    /// </summary>
    public sealed class InventoryViewModel
    {
        private InventorySnapshot _snapshot;

        /// <summary>
        /// Before the first snapshot every lookup returns null or zero instead of throwing.
        /// </summary>
        public bool HasSnapshot => _snapshot != null;
        public long Flouz => _snapshot?.Flouz ?? 0;
        public int BagSize => _snapshot?.BagSize ?? 0;

        /// <summary>Selected item id, 0 when nothing is selected.</summary>
        public long SelectedId { get; private set; }

        /// <summary>Selected item (null when none or stale).</summary>
        public InventoryItemInfo Selected => SelectedId == 0 ? null : Find(SelectedId);

        /// <summary>Replaces the mirror; drops the selection if its item is gone.</summary>
        public void Update(InventorySnapshot snapshot)
        {
            _snapshot = snapshot;
            // A selection whose item disappeared from the new snapshot is reset to 0, so Selected
            // never points at a removed item.
            if (SelectedId != 0 && Find(SelectedId) == null)
                SelectedId = 0;
        }

        /// <summary>Selects an item id (0 clears). False when the item is not in the mirror.</summary>
        public bool Select(long itemId)
        {
            // 0 is always accepted as "clear"; any other id must exist in the current mirror.
            if (itemId != 0 && Find(itemId) == null)
                return false;
            SelectedId = itemId;
            return true;
        }

        /// <summary>Item by stable id (null when unknown).</summary>
        public InventoryItemInfo Find(long itemId)
        {
            if (_snapshot == null) return null;
            foreach (var item in _snapshot.Items)
                if (item.ItemId == itemId) return item;
            return null;
        }

        /// <summary>Equipped item of a slot (null when empty).</summary>
        public InventoryItemInfo EquipmentAt(int slot)
        {
            return FindAt(ItemContainerKind.Equipment, slot);
        }

        /// <summary>Bag item of a slot (null when empty).</summary>
        public InventoryItemInfo BagAt(int slot)
        {
            return FindAt(ItemContainerKind.Bag, slot);
        }

        /// <summary>Number of items in the bag (always ≤ <see cref="BagSize"/>).</summary>
        public int BagUsed
        {
            get
            {
                int count = 0;
                if (_snapshot != null)
                    foreach (var item in _snapshot.Items)
                        if (item.Container == (int)ItemContainerKind.Bag) count++;
                return count;
            }
        }

        /// <summary>Actions the item allows right now (client rules mirror of §4.3).</summary>
        public static InventoryActions ActionsFor(InventoryItemInfo item)
        {
            // With no item, every action is false, so the buttons can bind without null checks.
            if (item == null) return new InventoryActions(false, false, false, false);
            bool equipped = item.Container == (int)ItemContainerKind.Equipment;
            bool equipment = item.Kind == (int)ItemKind.Equipment;
            return new InventoryActions(
                canEquip: equipment && !equipped,
                canUnequip: equipment && equipped,
                canUse: item.Kind == (int)ItemKind.Consumable && !equipped,
                canDestroy: item.Kind != (int)ItemKind.Quest && !equipped);
        }

        /// <summary>Items that may be sold (bag only, never quest items), by slot (§8.3 selling).</summary>
        public InventoryItemInfo[] Sellable()
        {
            if (_snapshot == null) return Array.Empty<InventoryItemInfo>();
            var list = new List<InventoryItemInfo>();
            foreach (var item in _snapshot.Items)
                if (item.Container == (int)ItemContainerKind.Bag && item.Kind != (int)ItemKind.Quest)
                    list.Add(item);
            // Sorting by slot gives the shop list the same order as the bag.
            list.Sort((a, b) => a.Slot.CompareTo(b.Slot));
            return list.ToArray();
        }

        private InventoryItemInfo FindAt(ItemContainerKind container, int slot)
        {
            if (_snapshot == null) return null;
            foreach (var item in _snapshot.Items)
                if (item.Container == (int)container && item.Slot == slot) return item;
            return null;
        }
    }
}
