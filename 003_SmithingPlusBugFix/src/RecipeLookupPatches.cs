/*
 * Replaces three recipe lookups (smithing recipe by output, smithing recipes by ingredient, grid
 * recipes by ingredient) with dictionary lookups keyed by collectible code. Apply installs the
 * prefixes at load, but they let the patched methods run until Enable stores a RecipeLookupState
 * in the API's ObjectCache. That state holds three Lazy indexes. Each index is built from the
 * recipe registries on the first lookup that needs it and then reused, so recipes registered after
 * that point are not in it. Calling Enable again replaces the state and drops any indexes already
 * built.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace SmithingPlusBugFix
{
    internal static class RecipeLookupPatches
    {
        private const string TargetTypeName =
            "SmithingPlus.Util.CollectibleExtensions";
        private const string StateCacheKey = "smithingplusbugfix:v2:anvilLagState";

        internal static void Apply(Harmony harmony)
        {
            Type targetType = AccessTools.TypeByName(TargetTypeName)
                ?? throw new TypeLoadException($"Type '{TargetTypeName}' was not found.");
            System.Reflection.MethodInfo smithingRecipeMethod = GetRequiredMethod(targetType, "GetSmithingRecipe");
            System.Reflection.MethodInfo smithingIngredientMethod = GetRequiredMethod(targetType, "GetSmithingRecipesAsIngredient");
            System.Reflection.MethodInfo gridIngredientMethod = GetRequiredMethod(targetType, "GetGridRecipesAsIngredient");

            harmony.Patch(
                smithingRecipeMethod,
                prefix: new HarmonyMethod(typeof(RecipeLookupPatches), nameof(GetSmithingRecipePrefix)));
            harmony.Patch(
                smithingIngredientMethod,
                prefix: new HarmonyMethod(typeof(RecipeLookupPatches), nameof(GetSmithingRecipesAsIngredientPrefix)));
            harmony.Patch(
                gridIngredientMethod,
                prefix: new HarmonyMethod(typeof(RecipeLookupPatches), nameof(GetGridRecipesAsIngredientPrefix)));
        }

        internal static void Enable(ICoreAPI api)
        {
            api.ObjectCache[StateCacheKey] = new RecipeLookupState(api);
        }

        private static System.Reflection.MethodInfo GetRequiredMethod(Type targetType, string methodName)
        {
            return AccessTools.Method(
                       targetType,
                       methodName,
                       new[] { typeof(CollectibleObject), typeof(ICoreAPI) })
                   ?? throw new MissingMethodException(targetType.FullName, methodName);
        }

        /// <summary>
        /// Harmony maps __0 and __1 to the collectible and API arguments. Returning false skips the
        /// patched method and returns __result: the first recipe indexed for the collectible's
        /// code, or null when nothing outputs it.
        /// </summary>
        private static bool GetSmithingRecipePrefix(
            CollectibleObject __0,
            ICoreAPI __1,
            ref SmithingRecipe __result)
        {
            if (!TryGetState(__1, out RecipeLookupState state))
            {
                return true;
            }

            Dictionary<AssetLocation, SmithingRecipe> outputIndex = state.SmithingByOutput.Value;
            __result = outputIndex.TryGetValue(__0.Code, out SmithingRecipe recipe) ? recipe : null;
            return false;
        }

        /// <summary>
        /// A code with no recipes yields an empty array, never null. A hit returns the index's own
        /// array, so every call for that code gets the same instance.
        /// </summary>
        private static bool GetSmithingRecipesAsIngredientPrefix(
            CollectibleObject __0,
            ICoreAPI __1,
            ref IEnumerable<SmithingRecipe> __result)
        {
            if (!TryGetState(__1, out RecipeLookupState state))
            {
                return true;
            }

            Dictionary<AssetLocation, SmithingRecipe[]> ingredientIndex = state.SmithingByIngredient.Value;
            __result = ingredientIndex.TryGetValue(__0.Code, out SmithingRecipe[] recipes)
                ? recipes
                : Array.Empty<SmithingRecipe>();
            return false;
        }

        /// <summary>
        /// Grid lookups follow the same pattern, backed by the grid index, which also covers
        /// wildcard ingredients.
        /// </summary>
        private static bool GetGridRecipesAsIngredientPrefix(
            CollectibleObject __0,
            ICoreAPI __1,
            ref IEnumerable<GridRecipe> __result)
        {
            if (!TryGetState(__1, out RecipeLookupState state))
            {
                return true;
            }

            Dictionary<AssetLocation, GridRecipe[]> ingredientIndex = state.GridByIngredient.Value;
            __result = ingredientIndex.TryGetValue(__0.Code, out GridRecipe[] recipes)
                ? recipes
                : Array.Empty<GridRecipe>();
            return false;
        }

        /// <summary>
        /// The type test also rejects any other kind of object stored under this key, which leaves
        /// the prefixes deferring to the patched methods.
        /// </summary>
        private static bool TryGetState(ICoreAPI api, out RecipeLookupState state)
        {
            if (api.ObjectCache.TryGetValue(StateCacheKey, out object value)
                && value is RecipeLookupState cachedState)
            {
                state = cachedState;
                return true;
            }

            state = null;
            return false;
        }

        /// <summary>
        /// Lazy&lt;T&gt; built from a factory defaults to ExecutionAndPublication, so concurrent
        /// first lookups build each index only once. The lambdas capture the api passed to Enable.
        /// </summary>
        private sealed class RecipeLookupState
        {
            internal RecipeLookupState(ICoreAPI api)
            {
                SmithingByOutput = new Lazy<Dictionary<AssetLocation, SmithingRecipe>>(() =>
                    BuildSmithingByOutputIndex(api));
                SmithingByIngredient = new Lazy<Dictionary<AssetLocation, SmithingRecipe[]>>(() =>
                    BuildSmithingByIngredientIndex(api));
                GridByIngredient = new Lazy<Dictionary<AssetLocation, GridRecipe[]>>(() =>
                    BuildGridByIngredientIndex(api));
            }

            internal Lazy<Dictionary<AssetLocation, SmithingRecipe>> SmithingByOutput { get; }

            internal Lazy<Dictionary<AssetLocation, SmithingRecipe[]>> SmithingByIngredient { get; }

            internal Lazy<Dictionary<AssetLocation, GridRecipe[]>> GridByIngredient { get; }
        }

        /// <summary>
        /// TryAdd keeps the first recipe seen for an output code, so later recipes with the same
        /// output are never returned. Recipes whose output has no resolved collectible are left
        /// out.
        /// </summary>
        private static Dictionary<AssetLocation, SmithingRecipe> BuildSmithingByOutputIndex(ICoreAPI api)
        {
            var index = new Dictionary<AssetLocation, SmithingRecipe>();
            foreach (SmithingRecipe recipe in api.ModLoader.GetModSystem<RecipeRegistrySystem>(true).SmithingRecipes)
            {
                AssetLocation code = recipe?.Output?.ResolvedItemstack?.Collectible?.Code;
                if (code != null)
                {
                    index.TryAdd(code, recipe);
                }
            }

            return index;
        }

        private static Dictionary<AssetLocation, SmithingRecipe[]> BuildSmithingByIngredientIndex(ICoreAPI api)
        {
            var index = new Dictionary<AssetLocation, List<SmithingRecipe>>();
            foreach (SmithingRecipe recipe in api.ModLoader.GetModSystem<RecipeRegistrySystem>(true).SmithingRecipes)
            {
                // Each ingredient with a resolved code files the recipe under that code. An
                // ingredient without one is skipped, so the recipe cannot be found through it.
                foreach (CraftingRecipeIngredient ingredient in recipe.Ingredients)
                {
                    AssetLocation code = ingredient?.ResolvedItemStack?.Collectible?.Code;
                    if (code != null)
                    {
                        AddRecipe(index, code, recipe);
                    }
                }
            }

            return ToArrayIndex(index);
        }

        private static Dictionary<AssetLocation, GridRecipe[]> BuildGridByIngredientIndex(ICoreAPI api)
        {
            var index = new Dictionary<AssetLocation, List<GridRecipe>>();
            // Grid recipes come from the world's GridRecipes, not the RecipeRegistrySystem used
            // for smithing.
            foreach (GridRecipe recipe in api.World.GridRecipes)
            {
                foreach (IRecipeIngredient ingredient in recipe.RecipeIngredients)
                {
                    AssetLocation code = ingredient?.ResolvedItemStack?.Collectible?.Code;
                    if (code != null)
                    {
                        AddRecipe(index, code, recipe);
                    }
                    else if (ingredient?.IsWildCard == true)
                    {
                        // A wildcard ingredient has no single resolved stack, so every collectible
                        // is tested with a fresh ItemStack. That costs one SatisfiesAsIngredient
                        // call per collectible per wildcard ingredient, paid once per build. For
                        // example, two wildcard ingredients over 5000 collectibles make 10000
                        // checks.
                        foreach (CollectibleObject collectible in api.World.Collectibles)
                        {
                            if (collectible?.Code != null && ingredient.SatisfiesAsIngredient(new ItemStack(collectible), false))
                            {
                                AddRecipe(index, collectible.Code, recipe);
                            }
                        }
                    }
                }
            }

            return ToArrayIndex(index);
        }

        private static void AddRecipe<TRecipe>(
            Dictionary<AssetLocation, List<TRecipe>> index,
            AssetLocation ingredientCode,
            TRecipe recipe) where TRecipe : class
        {
            if (!index.TryGetValue(ingredientCode, out List<TRecipe> recipes))
            {
                recipes = new List<TRecipe>();
                index[ingredientCode] = recipes;
            }

            // A recipe's ingredients are all processed before the next recipe, so repeats of one
            // recipe can only be consecutive, and checking the last entry drops them. For example,
            // a recipe needing two copper plates is listed once under the plate code. The Count
            // test guards [^1], which would throw on an empty list.
            if (recipes.Count == 0 || recipes[^1] != recipe)
            {
                recipes.Add(recipe);
            }
        }

        private static Dictionary<AssetLocation, TRecipe[]> ToArrayIndex<TRecipe>(
            Dictionary<AssetLocation, List<TRecipe>> index) where TRecipe : class
        {
            // The working lists are copied into arrays with the same keys, and the arrays are what
            // the prefixes hand out.
            return index.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray());
        }
    }
}
