/*
 * Rewrites two metal-material lookups with Harmony transpilers. The CollectibleObject overload of
 * GetOrCacheMetalMaterial calls the cache helper's generic four-parameter GetOrAdd; that call is
 * redirected to MaterialCachePatchHelpers.GetOrAddIncludingResolvedNull, which can also cache a
 * null material. In the ItemStack overload, both calls to the uncached GetMetalMaterial go instead
 * to the cached CollectibleObject overload. Apply fills the four MethodInfo fields before
 * patching, because the transpilers read them while Harmony rewrites the IL. Each transpiler
 * throws unless it finds exactly the expected number of calls.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace SmithingPlusBugFix
{
    internal static class MetalMaterialCachePatches
    {
        private const string MaterialExtensionsTypeName =
            "SmithingPlus.Common.Metal.MetalMaterialExtensions";
        private const string CacheHelperTypeName =
            "SmithingPlus.Util.CacheHelper";

        /// <summary>
        /// The transpilers read these fields during harmony.Patch, so they must be assigned before
        /// the Patch calls below.
        /// </summary>
        private static MethodInfo _uncachedMaterialResolver;
        private static MethodInfo _cachedMaterialResolver;
        private static MethodInfo _originalGetOrAdd;
        private static MethodInfo _replacementGetOrAdd;

        internal static void Apply(Harmony harmony)
        {
            Type materialExtensionsType = AccessTools.TypeByName(MaterialExtensionsTypeName)
                ?? throw new TypeLoadException($"Type '{MaterialExtensionsTypeName}' was not found.");
            Type cacheHelperType = AccessTools.TypeByName(CacheHelperTypeName)
                ?? throw new TypeLoadException($"Type '{CacheHelperTypeName}' was not found.");

            MethodInfo cachedResolverPatchTarget = GetRequiredMethod(
                materialExtensionsType,
                typeof(CollectibleObject));
            MethodInfo itemResolverPatchTarget = GetRequiredMethod(
                materialExtensionsType,
                typeof(ItemStack));

            _cachedMaterialResolver = cachedResolverPatchTarget;
            _uncachedMaterialResolver = AccessTools.Method(
                materialExtensionsType,
                "GetMetalMaterial",
                new[] { typeof(CollectibleObject), typeof(ICoreAPI) })
                ?? throw new MissingMethodException(materialExtensionsType.FullName, "GetMetalMaterial");
            // SingleOrDefault throws if more than one public static generic four-parameter
            // GetOrAdd exists. If none exists it yields null, which the ?? turns into
            // MissingMethodException.
            _originalGetOrAdd = cacheHelperType
                .GetMethods(BindingFlags.Public | BindingFlags.Static)
                .SingleOrDefault(method => method.Name == "GetOrAdd" &&
                                           method.IsGenericMethodDefinition &&
                                           method.GetParameters().Length == 4)
                ?? throw new MissingMethodException(cacheHelperType.FullName, "GetOrAdd");
            _replacementGetOrAdd = AccessTools.Method(
                typeof(MaterialCachePatchHelpers),
                "GetOrAddIncludingResolvedNull")
                ?? throw new MissingMethodException(
                    typeof(MaterialCachePatchHelpers).FullName,
                    "GetOrAddIncludingResolvedNull");

            harmony.Patch(
                cachedResolverPatchTarget,
                transpiler: new HarmonyMethod(
                    typeof(MetalMaterialCachePatches),
                    nameof(CacheResolvedNullMaterialsTranspiler)));
            harmony.Patch(
                itemResolverPatchTarget,
                transpiler: new HarmonyMethod(
                    typeof(MetalMaterialCachePatches),
                    nameof(RouteItemStackFallbacksThroughCacheTranspiler)));
        }

        private static MethodInfo GetRequiredMethod(Type targetType, Type firstParameterType)
        {
            return AccessTools.Method(
                       targetType,
                       "GetOrCacheMetalMaterial",
                       new[] { firstParameterType, typeof(ICoreAPI) })
                   ?? throw new MissingMethodException(targetType.FullName, "GetOrCacheMetalMaterial");
        }

        private static IEnumerable<CodeInstruction> CacheResolvedNullMaterialsTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> updatedInstructions = instructions.ToList();
            int replacedCalls = 0;

            foreach (CodeInstruction instruction in updatedInstructions)
            {
                // The method body calls a constructed generic instance, so the call is matched by
                // its generic definition. The replacement is built with the same type arguments,
                // turning GetOrAdd<K, V> into GetOrAddIncludingResolvedNull<K, V>. Only the
                // operand changes, so the replacement must accept the same four arguments in the
                // same order.
                if (instruction.operand is MethodInfo { IsGenericMethod: true } method
                    && method.GetGenericMethodDefinition() == _originalGetOrAdd)
                {
                    instruction.operand = _replacementGetOrAdd.MakeGenericMethod(method.GetGenericArguments());
                    replacedCalls++;
                }
            }

            // A count other than one means the body does not have the expected shape. Throwing
            // makes Harmony fail the patch rather than apply a partial rewrite.
            if (replacedCalls != 1)
            {
                throw new InvalidOperationException(
                    $"Expected one material cache helper call, but found {replacedCalls}.");
            }

            return updatedInstructions;
        }

        private static IEnumerable<CodeInstruction> RouteItemStackFallbacksThroughCacheTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> updatedInstructions = instructions.ToList();
            int replacedCalls = 0;

            foreach (CodeInstruction instruction in updatedInstructions)
            {
                // MethodInfo equality matches only the (CollectibleObject, ICoreAPI)
                // GetMetalMaterial overload. The cached resolver takes the same two arguments, so
                // the stack needs no other change.
                if (instruction.operand is MethodInfo method && method == _uncachedMaterialResolver)
                {
                    instruction.operand = _cachedMaterialResolver;
                    replacedCalls++;
                }
            }

            // Exactly two fallback calls are expected; any other count throws while patching.
            if (replacedCalls != 2)
            {
                throw new InvalidOperationException(
                    $"Expected two uncached item material fallbacks, but found {replacedCalls}.");
            }

            return updatedInstructions;
        }
    }

    public static class MaterialCachePatchHelpers
    {
        /// <summary>
        /// This replaces GetOrAdd at its single call site. A cached entry, even a null one, is
        /// returned without calling valueFactory. On a miss, a null result is returned uncached
        /// while SmithingPlusBugFixModSystem.IsOptimizationReady is false, so that key resolves
        /// again next time. Once ready, null is stored like any other value and onAdd runs.
        /// Example: a collectible with no metal material resolves on every call before readiness,
        /// but after readiness it resolves once and then hits the cache.
        /// </summary>
        public static TValue GetOrAddIncludingResolvedNull<TKey, TValue>(
            IDictionary<TKey, TValue> cache,
            TKey key,
            Func<TValue> valueFactory,
            Action<TKey, TValue> onAdd = null)
        {
            if (cache.TryGetValue(key, out TValue cachedValue))
            {
                return cachedValue;
            }

            TValue newValue = valueFactory();
            if (newValue == null && !SmithingPlusBugFixModSystem.IsOptimizationReady)
            {
                return newValue;
            }

            // The indexer assignment overwrites rather than throwing, so a key added between the
            // miss and this store does not fail.
            cache[key] = newValue;
            onAdd?.Invoke(key, newValue);
            return newValue;
        }
    }
}
