/*
 * A Harmony prefix on ItemSlot.TryPutInto trims shift-click moves from another inventory into the
 * input slot of an unsealed, non-empty barrel down to what a barrel recipe still needs.
 * NeededAmount takes each recipe ingredient that accepts the source stack and calls
 * FindAssignments on it. FindAssignments pairs every barrel stack with a distinct ingredient and
 * collects the target amount that would make the batch counts agree. If there is one distinct
 * amount, it caps the move. Hides and pelts take the largest of several amounts. Any other result,
 * or any exception, leaves the vanilla transfer as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace SmartBarrelShiftClick;

/// <summary>
/// Limits the requested and movable quantity of a shift-click transfer into a barrel input slot
/// to the amount the barrel's contents still need for a matching recipe.
/// </summary>
[HarmonyPatch]
internal static class ShiftTransferPatch
{
    private static MethodBase TargetMethod()
    {
        // The second parameter is passed by ref, so the lookup needs the by-ref type to find this
        // overload.
        return AccessTools.Method(typeof(ItemSlot), nameof(ItemSlot.TryPutInto), [typeof(ItemSlot), typeof(ItemStackMoveOperation).MakeByRefType()]);
    }

    private static void Prefix(ItemSlot __instance, [HarmonyArgument(0)] ItemSlot targetSlot, [HarmonyArgument(1)] ref ItemStackMoveOperation op)
    {
        try
        {
            ItemSlot source = __instance;
            if (!op.ShiftDown || source.Empty || targetSlot is not ItemSlotBarrelInput || targetSlot.Inventory is not { Pos: not null } || targetSlot.Inventory == source.Inventory)
            {
                return;
            }

            // The barrel is found at the inventory's position, because the slot itself does not
            // expose the block entity.
            if (op.World.BlockAccessor.GetBlockEntity(targetSlot.Inventory.Pos) is not BlockEntityBarrel barrel || barrel.Sealed || barrel.Inventory.Empty)
            {
                return;
            }

            int? needed = NeededAmount(barrel, source.Itemstack, op.World);
            if (needed is { } amount)
            {
                int limited = Math.Min(source.StackSize, amount);
                // A non-positive quantity is replaced by the limit, and a positive one only
                // shrinks. For example, a requested 64 with a limit of 10 becomes 10.
                op.RequestedQuantity = op.RequestedQuantity <= 0 ? limited : Math.Min(op.RequestedQuantity, limited);
                op.MovableQuantity = op.MovableQuantity <= 0 ? limited : Math.Min(op.MovableQuantity, limited);
            }
        }
        catch (Exception exception)
        {
            SmartBarrelShiftClickMod.Logger?.Warning("[Smart Barrel Shift Click] Falling back to vanilla transfer: {0}", exception.Message);
        }
    }

    private static int? NeededAmount(BlockEntityBarrel barrel, ItemStack sourceStack, IWorldAccessor world)
    {
        // All recipe results go into one set, so equal amounts from different recipes or
        // assignments count only once.
        List<BarrelRecipe> recipes = world.Api.ModLoader.GetModSystem<RecipeRegistrySystem>().BarrelRecipes;
        HashSet<int> needed = [];
        ItemStack[] barrelStacks = [.. barrel.Inventory.Where(slot => !slot.Empty).Select(slot => slot.Itemstack)];

        foreach (BarrelRecipe recipe in recipes)
        {
            BarrelRecipeIngredient[]? ingredients = recipe.Ingredients;
            if (ingredients is null)
            {
                continue;
            }

            for (int targetIndex = 0; targetIndex < ingredients.Length; targetIndex++)
            {
                if (ingredients[targetIndex].SatisfiesAsIngredient(sourceStack, false))
                {
                    // The search starts at the first stack with no ingredients used, a target
                    // count of zero and no batch count yet.
                    FindAssignments(ingredients, barrelStacks, targetIndex, 0, [], 0, null, needed);
                }
            }
        }

        if (needed.Count == 1)
        {
            return needed.First();
        }

        // With several possible amounts, hides and pelts take the largest one.
        string itemCode = sourceStack.Collectible.Code.Path;
        bool isHideOrPelt = itemCode.Contains("hide", StringComparison.OrdinalIgnoreCase) || itemCode.Contains("pelt", StringComparison.OrdinalIgnoreCase);
        // No amounts at all, or several amounts for items other than hides and pelts, give null,
        // and the transfer is left unchanged.
        return needed.Count > 1 && isHideOrPelt ? needed.Max() : null;
    }

    private static void FindAssignments(
        BarrelRecipeIngredient[] ingredients,
        ItemStack[] stacks,
        int targetIndex,
        int stackIndex,
        HashSet<int> usedIngredients,
        int targetCurrent,
        int? anchorBatches,
        HashSet<int> results)
    {
        if (stackIndex == stacks.Length)
        {
            // If only target-ingredient stacks were matched, no batch count is fixed, so nothing
            // is recorded.
            if (anchorBatches is not { } batches)
            {
                return;
            }

            int targetQuantity = ingredients[targetIndex].Quantity;
            checked
            {
                // For example, with a target quantity of 4, 3 batches and 5 already present, 7
                // more are needed. A negative result means there is already too much, and it is
                // dropped. An overflow throws, and the prefix's catch handles it.
                int remaining = batches * targetQuantity - targetCurrent;
                if (remaining >= 0)
                {
                    results.Add(remaining);
                }
            }
            return;
        }

        ItemStack stack = stacks[stackIndex];
        // A stack that fits no unused ingredient ends this branch without adding a result.
        for (int ingredientIndex = 0; ingredientIndex < ingredients.Length; ingredientIndex++)
        {
            if (usedIngredients.Contains(ingredientIndex))
            {
                continue;
            }

            BarrelRecipeIngredient ingredient = ingredients[ingredientIndex];
            int ratio = ingredient.Quantity;
            if (ratio <= 0 || !ingredient.SatisfiesAsIngredient(stack, false))
            {
                continue;
            }

            int nextTargetCurrent = targetCurrent;
            int? nextAnchorBatches = anchorBatches;
            if (ingredientIndex == targetIndex)
            {
                nextTargetCurrent += stack.StackSize;
            }
            else
            {
                // Without a consume quantity, amounts that do not divide evenly cannot belong to this recipe.
                if (!ingredient.ConsumeQuantity.HasValue && stack.StackSize % ratio != 0)
                {
                    continue;
                }

                // With a consume quantity set, the division rounds down, so 7 with a ratio of 2
                // gives 3 batches.
                int batches = stack.StackSize / ratio;
                // Every non-target stack must give the same batch count as the first one that set
                // it.
                if (batches <= 0 || (nextAnchorBatches is { } knownBatches && knownBatches != batches))
                {
                    continue;
                }

                nextAnchorBatches = batches;
            }

            usedIngredients.Add(ingredientIndex);
            FindAssignments(ingredients, stacks, targetIndex, stackIndex + 1, usedIngredients, nextTargetCurrent, nextAnchorBatches, results);
            // Removing the ingredient again lets later alternatives for this stack reuse it.
            usedIngredients.Remove(ingredientIndex);
        }
    }
}
