/*
 * Adds Harmony prefixes to the scrape-crucible behavior's held-interaction step and stop handlers,
 * so the handlers run only when a player aims at a valid, accessible crucible. Apply finds the
 * behavior type and both handlers by reflection and binds the behavior's own static CanAccessBlock
 * and IsSelectingValidCrucible checks into delegates. It then installs the prefixes, which share
 * CanHandleScrape to call those delegates. Every lookup throws if its target is missing, so a
 * mismatch fails inside Apply rather than during play.
 */
using HarmonyLib;
using System;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace SmithingPlusBugFix
{
    internal static class ChiselInteractionPatches
    {
        private const string TargetTypeName = "SmithingPlus.BitsRecovery.CollectibleBehaviorScrapeCrucible";

        /// <summary>
        /// Both delegates are set by Apply before the patches go live; while either is null,
        /// CanHandleScrape treats that check as failed.
        /// </summary>
        private static Func<EntityPlayer, BlockSelection, bool> _canAccessBlock;
        private static Func<EntityPlayer, BlockSelection, bool> _isSelectingValidCrucible;

        internal static void Apply(Harmony harmony)
        {
            Type behaviorType = AccessTools.TypeByName(TargetTypeName)
                ?? throw new TypeLoadException($"Type '{TargetTypeName}' was not found.");
            MethodInfo stepMethod = GetRequiredMethod(behaviorType, nameof(CollectibleBehavior.OnHeldInteractStep));
            MethodInfo stopMethod = GetRequiredMethod(behaviorType, nameof(CollectibleBehavior.OnHeldInteractStop));
            MethodInfo canAccessMethod = GetRequiredCheck(behaviorType, "CanAccessBlock");
            MethodInfo isValidCrucibleMethod = GetRequiredCheck(behaviorType, "IsSelectingValidCrucible");

            // CreateDelegate binds only because GetRequiredCheck matched a static method taking
            // exactly (EntityPlayer, BlockSelection); a non-bool return would make it throw.
            _canAccessBlock = canAccessMethod
                .CreateDelegate<Func<EntityPlayer, BlockSelection, bool>>();
            _isSelectingValidCrucible = isValidCrucibleMethod
                .CreateDelegate<Func<EntityPlayer, BlockSelection, bool>>();

            harmony.Patch(
                stepMethod,
                prefix: new HarmonyMethod(typeof(ChiselInteractionPatches), nameof(OnHeldInteractStepPrefix)));
            harmony.Patch(
                stopMethod,
                prefix: new HarmonyMethod(typeof(ChiselInteractionPatches), nameof(OnHeldInteractStopPrefix)));
        }

        private static MethodInfo GetRequiredMethod(Type targetType, string methodName)
        {
            // The full parameter list, including the by-ref EnumHandling, selects only the
            // six-argument handler overload.
            return AccessTools.Method(
                       targetType,
                       methodName,
                       new[]
                       {
                           typeof(float),
                           typeof(ItemSlot),
                           typeof(EntityAgent),
                           typeof(BlockSelection),
                           typeof(EntitySelection),
                           typeof(EnumHandling).MakeByRefType()
                       })
                   ?? throw new MissingMethodException(targetType.FullName, methodName);
        }

        private static MethodInfo GetRequiredCheck(Type targetType, string methodName)
        {
            return targetType.GetMethod(
                       methodName,
                       BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly,
                       null,
                       new[] { typeof(EntityPlayer), typeof(BlockSelection) },
                       null)
                   ?? throw new MissingMethodException(targetType.FullName, methodName);
        }

        /// <summary>
        /// Harmony fills __2, __3 and __5 from the handler's third, fourth and sixth arguments. If
        /// the check fails, the handler is skipped, handling becomes PassThrough and the caller
        /// gets false.
        /// </summary>
        private static bool OnHeldInteractStepPrefix(
            EntityAgent __2,
            BlockSelection __3,
            ref EnumHandling __5,
            ref bool __result)
        {
            if (CanHandleScrape(__2, __3))
            {
                return true;
            }

            __5 = EnumHandling.PassThrough;
            __result = false;
            return false;
        }

        /// <summary>
        /// This uses the same gate as the step prefix, but the stop handler returns nothing, so
        /// only handling is set.
        /// </summary>
        private static bool OnHeldInteractStopPrefix(
            EntityAgent __2,
            BlockSelection __3,
            ref EnumHandling __5)
        {
            if (CanHandleScrape(__2, __3))
            {
                return true;
            }

            __5 = EnumHandling.PassThrough;
            return false;
        }

        private static bool CanHandleScrape(EntityAgent byEntity, BlockSelection blockSelection)
        {
            // Any non-player entity, null selection or position, or failing check yields false. &&
            // short-circuits, so access is tested only for a valid crucible.
            return byEntity is EntityPlayer player &&
                   blockSelection?.Position != null &&
                   (_isSelectingValidCrucible?.Invoke(player, blockSelection) ?? false) &&
                   (_canAccessBlock?.Invoke(player, blockSelection) ?? false);
        }
    }
}
