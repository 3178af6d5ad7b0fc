/*
 * Answers questions about player inventories: which backpack slot owns a bag content slot, a group
 * key built from that pair, and whether a slot is the player's active hotbar slot.
 * TryGetBagContentGroupKey relies on TryGetBackpackContentOwner and leaves groupKey at its default
 * when no owner is found.
 */
using Vintagestory.API.Common;
using Vintagestory.Common;

namespace VintageTweaks.src.helpers;

public static class SafePlayerInventory
{
    public static bool TryGetBagContentGroupKey(InventoryBase inventory, ItemSlotBagContent contentSlot, out BagContentGroupKey groupKey)
    {
        groupKey = default;
        if (!TryGetBackpackContentOwner(inventory, contentSlot, out var ownerSlot))
        {
            return false;
        }

        groupKey = new BagContentGroupKey(contentSlot, ownerSlot);
        return true;
    }

    public static bool TryGetBackpackContentOwner(InventoryBase inventory, ItemSlotBagContent contentSlot, out ItemSlot ownerSlot)
    {
        // The owner is looked up only in an InventoryPlayerBackpacks, where the content slot's
        // BagIndex is used as the index of the slot that holds the bag.
        ownerSlot = inventory is InventoryPlayerBackpacks && contentSlot is not null ? inventory[contentSlot.BagIndex] : null;
        return ownerSlot is not null;
    }

    public static bool IsProtectedPlayerSlot(IPlayerInventoryManager inventoryManager, InventoryBase inventory, int slotId)
    {
        var activeHotbarSlot = inventoryManager?.ActiveHotbarSlot;
        // This compares object references, so it is true only for the very slot object that is
        // active, not for another slot with an equal stack; a missing manager, hotbar slot or
        // inventory gives false.
        return activeHotbarSlot is not null && inventory is not null && ReferenceEquals(inventory[slotId], activeHotbarSlot);
    }
}
