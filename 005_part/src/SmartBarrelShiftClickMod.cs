using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;

namespace SmartBarrelShiftClick;

/// <summary>
/// Mod that makes shift-click input into a barrel move only the amount a matching barrel recipe
/// still needs. If the amount cannot be determined, the vanilla transfer is left unchanged.
/// </summary>
public sealed class SmartBarrelShiftClickMod : ModSystem
{
    internal const string HarmonyId = "smartbarrelshiftclick";

    internal static ILogger? Logger { get; private set; }

    public override void Start(ICoreAPI api)
    {
        Logger = api.Logger;
        new Harmony(HarmonyId).PatchAll(Assembly.GetExecutingAssembly());
        api.Logger.Notification("[Smart Barrel Shift Click] enabled");
    }

    public override void Dispose()
    {
        new Harmony(HarmonyId).UnpatchAll(HarmonyId);
        Logger = null;
    }
}
