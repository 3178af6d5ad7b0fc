using System.Reflection;
using System.Threading;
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

    // Both sides share the patches in a single-player game: the first side to start applies them, the last to go removes them.
    private static int startedSides;

    internal static ILogger? Logger { get; private set; }

    public override void Start(ICoreAPI api)
    {
        Logger = api.Logger;
        // Only the first side to start applies the patches.
        if (Interlocked.Increment(ref startedSides) == 1)
        {
            new Harmony(HarmonyId).PatchAll(Assembly.GetExecutingAssembly());
        }
        api.Logger.Notification("[Smart Barrel Shift Click] enabled");
    }

    public override void Dispose()
    {
        // The last side to go removes the patches and clears Logger; Prefix uses Logger?., so a
        // null logger is tolerated.
        if (Interlocked.Decrement(ref startedSides) == 0)
        {
            new Harmony(HarmonyId).UnpatchAll(HarmonyId);
            Logger = null;
        }
    }
}
