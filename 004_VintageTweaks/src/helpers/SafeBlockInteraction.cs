/*
 * Checks that a player can reach a block. The player must be in the same dimension, and the
 * shortest distance from the eye position to the block's unit cube must be within the picking
 * range plus 0.25. For example, a range of 5 allows 5.25.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VintageTweaks.src.helpers;

public static class SafeBlockInteraction
{
    private const double InteractionRangeSlack = 0.25;

    public static bool IsWithinReach(IPlayer player, BlockPos blockPosition)
    {
        if (player.Entity.Pos.Dimension != blockPosition.dimension)
        {
            return false;
        }

        var eyePosition = player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos);
        var blockBox = new Cuboidd(
            blockPosition.X,
            blockPosition.Y,
            blockPosition.Z,
            blockPosition.X + 1.0,
            blockPosition.Y + 1.0,
            blockPosition.Z + 1.0);

        return blockBox.ShortestDistanceFrom(eyePosition.X, eyePosition.Y, eyePosition.Z)
            <= player.WorldData.PickingRange + InteractionRangeSlack;
    }
}
