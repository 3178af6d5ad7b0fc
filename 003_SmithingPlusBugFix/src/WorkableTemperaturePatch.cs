/*
 * Replaces SmithingPlus's workable temperature lookup with a Harmony prefix that reads the item's
 * own "workableTemperature" attribute. If the attribute is missing or not numeric, the original
 * method runs unchanged. Apply finds its target by name and throws when it is absent, and the
 * caller's TryApply logs that error.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace SmithingPlusBugFix;

internal static class WorkableTemperaturePatch
{
    private const string TargetTypeName = "SmithingPlus.Util.ItemStackExtensions";

    internal static void Apply(Harmony harmony)
    {
        Type targetType = AccessTools.TypeByName(TargetTypeName)
            ?? throw new TypeLoadException($"Type '{TargetTypeName}' was not found.");
        MethodInfo target = AccessTools.Method(
                targetType,
                "GetWorkableTemperature",
                new[] { typeof(ItemStack) })
            ?? throw new MissingMethodException(targetType.FullName, "GetWorkableTemperature");
        MethodInfo prefix = AccessTools.Method(typeof(WorkableTemperaturePatch), nameof(Prefix))
            ?? throw new MissingMethodException(typeof(WorkableTemperaturePatch).FullName, nameof(Prefix));

        harmony.Patch(target, prefix: new HarmonyMethod(prefix));
    }

    /// <summary>
    /// Returning false skips the original method and keeps __result. For example, an attribute of
    /// 900 yields 900.
    /// </summary>
    private static bool Prefix(ItemStack stack, ref float __result)
    {
        JsonObject? attribute = stack.ItemAttributes?["workableTemperature"];
        if (attribute?.Exists != true) return true;

        // NaN as the default separates a value that cannot be read as a number from a real
        // temperature.
        float value = attribute.AsFloat(float.NaN);
        if (float.IsNaN(value)) return true;

        __result = value;
        return false;
    }
}
