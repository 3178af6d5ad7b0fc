/*
 * Works out which slots a middle-click sort may touch from the clicked slot. Slots are first
 * scoped: bag content slots must share the clicked slot's group key, and other slots must match
 * its runtime type and storage type and not be protected player slots. Only empty or takeable
 * slots are kept. TryGetInputSlots then drops any slot that cannot hold at least one of the scoped
 * stacks. The result only counts when the clicked slot survives both filters.
 */
using System;
using System.Collections.Generic;
using VintageTweaks.src.helpers;
using Vintagestory.API.Common;

namespace VintageTweaks.src.features.MiddleClickSort;

public static class MiddleClickSortSlotSelector
{
    public static bool TryGetSlots(
        IPlayerInventoryManager inventoryManager,
        InventoryBase inventory,
        ItemSlot clickedSlot,
        out List<ItemSlot> sortableSlots)
    {
        sortableSlots = new List<ItemSlot>();
        var scopedSlots = new List<ItemSlot>(inventory.Count);

        // Bag content slots are grouped by BagContentGroupKey instead of slot type. Matches
        // decides whether two bag content slots belong to the same group.
        if (clickedSlot is ItemSlotBagContent bagContentSlot)
        {
            // If the clicked slot has no group key, there is nothing to sort.
            if (!SafePlayerInventory.TryGetBagContentGroupKey(inventory, bagContentSlot, out var groupKey))
            {
                return false;
            }

            for (var index = 0; index < inventory.Count; index++)
            {
                var slot = inventory[index];
                if (slot is not ItemSlotBagContent otherBagContentSlot ||
                    !SafePlayerInventory.TryGetBagContentGroupKey(inventory, otherBagContentSlot, out var otherGroupKey) ||
                    !otherGroupKey.Matches(groupKey))
                {
                    continue;
                }

                // A slot holding a stack that cannot be taken is left out so its contents never
                // move. Empty slots stay in as possible destinations.
                if (slot.Empty || slot.CanTake())
                {
                    scopedSlots.Add(slot);
                }
            }
        }
        else
        {
            var storageType = clickedSlot.StorageType;
            var slotType = clickedSlot.GetType();

            for (var slotId = 0; slotId < inventory.Count; slotId++)
            {
                var slot = inventory[slotId];
                if (slot is null ||
                    slot.GetType() != slotType ||
                    slot.StorageType != storageType ||
                    SafePlayerInventory.IsProtectedPlayerSlot(inventoryManager, inventory, slotId))
                {
                    continue;
                }

                if (slot.Empty || slot.CanTake())
                {
                    scopedSlots.Add(slot);
                }
            }
        }

        return TryGetInputSlots(clickedSlot, scopedSlots, out sortableSlots);
    }

    /// <summary>
    /// Each stack is cloned into a dummy slot so CanHold can be tested without touching real slots.
    /// A slot that can hold none of the stacks is dropped. If every scoped slot is empty, there are
    /// no dummies and nothing is kept. Returns false whenever the clicked slot itself was dropped.
    /// </summary>
    private static bool TryGetInputSlots(ItemSlot clickedSlot, List<ItemSlot> scopedSlots, out List<ItemSlot> inputSlots)
    {
        inputSlots = new List<ItemSlot>(scopedSlots.Count);
        var itemDummySlots = new List<DummySlot>(scopedSlots.Count);
        foreach (var slot in scopedSlots)
        {
            if (!slot.Empty)
            {
                itemDummySlots.Add(new DummySlot(slot.Itemstack.Clone()));
            }
        }

        var includesClickedSlot = false;
        foreach (var slot in scopedSlots)
        {
            var canHoldAnyStack = false;
            foreach (var dummySlot in itemDummySlots)
            {
                if (!slot.CanHold(dummySlot))
                {
                    continue;
                }

                canHoldAnyStack = true;
                break;
            }

            if (!canHoldAnyStack)
            {
                continue;
            }

            inputSlots.Add(slot);
            if (ReferenceEquals(slot, clickedSlot))
            {
                includesClickedSlot = true;
            }
        }

        return includesClickedSlot;
    }
}
