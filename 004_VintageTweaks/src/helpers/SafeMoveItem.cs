/*
 * Moves up to the given quantity from one slot into another through the game's own TryPutInto with
 * auto-merge, and returns how many items actually moved; a null or empty source, a null target or
 * a quantity of zero or less moves nothing and returns 0.
 */
using Vintagestory.API.Common;

namespace VintageTweaks.src.helpers;

public static class SafeMoveItem
{
    public static int TryPutInto(IWorldAccessor world, ItemSlot source, ItemSlot target, int quantity)
    {
        if (source is null || source.Empty || target is null || quantity <= 0)
        {
            return 0;
        }

        var operation = new ItemStackMoveOperation(world, EnumMouseButton.Left, 0, EnumMergePriority.AutoMerge, quantity);
        source.TryPutInto(target, ref operation);
        return operation.MovedQuantity;
    }
}
