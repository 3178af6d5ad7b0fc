using System;
using System.Collections.Generic;
using VintageTweaks.src.helpers;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace VintageTweaks.src.features.MiddleClickSort;

public sealed class MiddleClickSortTransaction
{
    private readonly ICoreServerAPI _sapi;

    public MiddleClickSortTransaction(ICoreServerAPI sapi)
    {
        _sapi = sapi;
    }

    /// <summary>
    /// originalStacks and plannedStacks are both indexed like slots, with null standing for an
    /// empty slot.
    /// </summary>
    public void Sort(List<ItemSlot> slots)
    {
        var originalStacks = new List<ItemStack>(slots.Count);
        var stacks = new List<ItemStack>(slots.Count);
        var backpackOwners = new List<BackpackOwnerSnapshot>();
        var changedSlotIndexes = new List<int>();
        var transactionStarted = false;

        try
        {
            foreach (var slot in slots)
            {
                ItemStack originalStack = null;
                if (!slot.Empty)
                {
                    originalStack = slot.Itemstack.Clone();
                    // Two clones are taken per stack. The one in stacks is consumed by merging and
                    // planning, and the one in originalStacks is kept for comparison and rollback.
                    stacks.Add(slot.Itemstack.Clone());
                }

                originalStacks.Add(originalStack);
            }

            // Every selected slot is empty, so there is nothing to sort.
            if (stacks.Count == 0)
            {
                return;
            }

            MergeStacks(stacks);
            // Planning fails when the merged stacks do not fit the slots, and the inventory is
            // then left untouched.
            if (!TryPlanSortedStacks(stacks, slots, out var plannedStacks))
            {
                return;
            }

            for (var index = 0; index < slots.Count; index++)
            {
                // Only slots whose contents would actually change are written, saved, dirtied or
                // restored later.
                if (!AreStacksEqual(originalStacks[index], plannedStacks[index]))
                {
                    changedSlotIndexes.Add(index);
                }
            }

            if (changedSlotIndexes.Count == 0)
            {
                return;
            }

            // The HashSet stops one owner slot from being snapshotted twice when several changed
            // bag slots share it.
            var backpackOwnerSlots = new HashSet<ItemSlot>();
            foreach (var index in changedSlotIndexes)
            {
                var slot = slots[index];
                if (slot is ItemSlotBagContent bagContentSlot &&
                    SafePlayerInventory.TryGetBackpackContentOwner(slot.Inventory, bagContentSlot, out var ownerSlot) &&
                    ownerSlot.Itemstack is not null &&
                    backpackOwnerSlots.Add(ownerSlot))
                {
                    // The snapshot is taken before any write, so a rollback can put the backpack
                    // item back as it was before SaveSlotIntoBag ran.
                    backpackOwners.Add(new BackpackOwnerSnapshot(ownerSlot, ownerSlot.Itemstack.Clone()));
                }
            }

            // From here on, real slots change, so an exception must roll back. An exception before
            // this point leaves nothing to undo.
            transactionStarted = true;
            foreach (var index in changedSlotIndexes)
            {
                slots[index].Itemstack = plannedStacks[index];
            }

            foreach (var index in changedSlotIndexes)
            {
                var slot = slots[index];
                // Only bag content slots in a player backpacks inventory are saved into their bag.
                // Other changed slots are just marked dirty.
                if (slot is ItemSlotBagContent bagContentSlot && slot.Inventory is InventoryPlayerBackpacks backpacks)
                {
                    backpacks.bagInv.SaveSlotIntoBag(bagContentSlot);
                }
            }

            foreach (var index in changedSlotIndexes)
            {
                slots[index].MarkDirty();
            }
        }
        catch (Exception exception)
        {
            if (transactionStarted)
            {
                RestoreSlots(slots, originalStacks, backpackOwners, changedSlotIndexes);
            }

            _sapi.Logger.Error("[VintageTweaks] Failed to sort inventory: {0}", exception);
        }
    }

    /// <summary>
    /// Compacts stacks in place. Each stack in turn is poured into the entries already kept before
    /// writeIndex, and any remainder is kept at writeIndex. For example, with a stack limit of 64,
    /// stacks of 40, 40 and 30 of one item become 64 and 46. The third stack fills the second and
    /// is dropped.
    /// </summary>
    private void MergeStacks(List<ItemStack> stacks)
    {
        var initialStackCount = stacks.Count;
        var writeIndex = 0;

        for (var readIndex = 0; readIndex < initialStackCount; readIndex++)
        {
            var sourceSlot = new DummySlot(stacks[readIndex]);

            for (var targetIndex = 0; targetIndex < writeIndex && !sourceSlot.Empty; targetIndex++)
            {
                var targetSlot = new DummySlot(stacks[targetIndex]);
                SafeMoveItem.TryPutInto(_sapi.World, sourceSlot, targetSlot, sourceSlot.StackSize);
            }

            if (!sourceSlot.Empty)
            {
                stacks[writeIndex++] = sourceSlot.Itemstack;
            }
        }

        // Entries beyond writeIndex were fully merged away, so they are removed.
        if (writeIndex < initialStackCount)
        {
            stacks.RemoveRange(writeIndex, initialStackCount - writeIndex);
        }
    }

    private bool TryPlanSortedStacks(
        List<ItemStack> sortedStacks,
        List<ItemSlot> targetSlots,
        out List<ItemStack> plannedStacks)
    {
        // A stack's score is the number of target slots able to take it. Stacks with fewer
        // possible slots sort first, so they claim restricted slots before more flexible stacks
        // fill them.
        var availabilityScores = new List<int>(sortedStacks.Count);
        for (var index = 0; index < sortedStacks.Count; index++)
        {
            var availabilityScore = 0;
            var testSlot = new DummySlot(sortedStacks[index]);
            foreach (var targetSlot in targetSlots)
            {
                var sizingProbe = new SortTargetSlot(targetSlot);
                if (sizingProbe.CanTakeFrom(testSlot))
                {
                    availabilityScore++;
                }
            }

            availabilityScores.Add(availabilityScore);
        }

        // This is a stable insertion sort, by score ascending and then by CompareStacks. Scores
        // are shifted together with their stacks so each index stays paired.
        for (var sortedIndex = 1; sortedIndex < sortedStacks.Count; sortedIndex++)
        {
            var stack = sortedStacks[sortedIndex];
            var availabilityScore = availabilityScores[sortedIndex];
            var insertIndex = sortedIndex;
            while (insertIndex > 0)
            {
                var compareTo = sortedStacks[insertIndex - 1];
                var comparison = availabilityScore.CompareTo(availabilityScores[insertIndex - 1]);
                if (comparison == 0)
                {
                    comparison = CompareStacks(stack, compareTo);
                }

                if (comparison >= 0)
                {
                    break;
                }

                sortedStacks[insertIndex] = compareTo;
                availabilityScores[insertIndex] = availabilityScores[insertIndex - 1];
                insertIndex--;
            }

            sortedStacks[insertIndex] = stack;
            availabilityScores[insertIndex] = availabilityScore;
        }

        var projectedTargetSlots = new List<SortTargetSlot>(targetSlots.Count);

        foreach (var targetSlot in targetSlots)
        {
            projectedTargetSlots.Add(new SortTargetSlot(targetSlot));
        }

        foreach (var stack in sortedStacks)
        {
            var sourceSlot = new DummySlot(stack);
            foreach (var projectedTargetSlot in projectedTargetSlots)
            {
                if (sourceSlot.Empty)
                {
                    break;
                }

                SafeMoveItem.TryPutInto(_sapi.World, sourceSlot, projectedTargetSlot, sourceSlot.StackSize);
            }

            // Leftover items mean the sorted contents cannot fit, so planning aborts.
            if (!sourceSlot.Empty)
            {
                plannedStacks = null;
                return false;
            }
        }

        plannedStacks = new List<ItemStack>(projectedTargetSlots.Count);
        foreach (var projectedTargetSlot in projectedTargetSlots)
        {
            plannedStacks.Add(projectedTargetSlot.Itemstack);
        }

        return true;
    }

    /// <summary>
    /// Backpack owner stacks are restored and marked dirty first, then the changed slots. Each mark
    /// is wrapped in its own try so one failure does not stop the rest.
    /// </summary>
    private void RestoreSlots(
        List<ItemSlot> slots,
        List<ItemStack> originalStacks,
        List<BackpackOwnerSnapshot> backpackOwners,
        List<int> changedSlotIndexes)
    {
        foreach (var backpackOwner in backpackOwners)
        {
            backpackOwner.OwnerSlot.Itemstack = backpackOwner.OriginalStack.Clone();
        }

        foreach (var backpackOwner in backpackOwners)
        {
            try
            {
                var inventory = backpackOwner.OwnerSlot.Inventory;
                if (inventory is null)
                {
                    continue;
                }

                var slotId = inventory.GetSlotId(backpackOwner.OwnerSlot);
                // Only a non-negative slot id is marked dirty.
                if (slotId >= 0)
                {
                    inventory.MarkSlotDirty(slotId);
                }
            }
            catch (Exception exception)
            {
                _sapi.Logger.Error("[VintageTweaks] Failed to restore backpack slot: {0}", exception);
            }
        }

        foreach (var index in changedSlotIndexes)
        {
            var originalStack = originalStacks[index];
            if (originalStack is null)
            {
                slots[index].Itemstack = null;
            }
            else
            {
                slots[index].Itemstack = originalStack.Clone();
            }
        }

        foreach (var index in changedSlotIndexes)
        {
            try
            {
                slots[index].MarkDirty();
            }
            catch (Exception exception)
            {
                _sapi.Logger.Error("[VintageTweaks] Failed to restore inventory slot: {0}", exception);
            }
        }
    }

    /// <summary>
    /// Two nulls count as equal. Otherwise the stack sizes must match and ItemStack.Equals must
    /// hold.
    /// </summary>
    private bool AreStacksEqual(ItemStack left, ItemStack right)
    {
        if (left is null)
        {
            return right is null;
        }

        return right is not null &&
            left.StackSize == right.StackSize &&
            left.Equals(_sapi.World, right);
    }

    /// <summary>
    /// Orders by collectible id ascending, then the larger stack first. For example, with the same
    /// id, sizes 50 and 10 compare so that 50 sorts before 10.
    /// </summary>
    private static int CompareStacks(ItemStack left, ItemStack right)
    {
        var comparison = left.Collectible.Id.CompareTo(right.Collectible.Id);
        return comparison != 0 ? comparison : right.StackSize.CompareTo(left.StackSize);
    }

    private sealed class SortTargetSlot : DummySlot
    {
        private readonly ItemSlot _targetSlot;

        public SortTargetSlot(ItemSlot targetSlot)
        {
            _targetSlot = targetSlot;
            MaxSlotStackSize = targetSlot.MaxSlotStackSize;
        }

        public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        {
            if (!_targetSlot.CanHold(sourceSlot))
            {
                return false;
            }

            if (sourceSlot is null || sourceSlot.Itemstack is null || sourceSlot.Itemstack.Collectible is null)
            {
                return false;
            }

            if (GetRemainingSlotSpace(sourceSlot.Itemstack) <= 0)
            {
                return false;
            }

            return Itemstack is null || Itemstack.Collectible.GetMergableQuantity(Itemstack, sourceSlot.Itemstack, priority) > 0;
        }
    }

    /// <summary>
    /// Pairs an owner slot with a clone of its stack, taken before any slot is written.
    /// </summary>
    private sealed class BackpackOwnerSnapshot
    {
        public readonly ItemSlot OwnerSlot;
        public readonly ItemStack OriginalStack;

        public BackpackOwnerSnapshot(ItemSlot ownerSlot, ItemStack originalStack)
        {
            OwnerSlot = ownerSlot;
            OriginalStack = originalStack;
        }
    }
}
