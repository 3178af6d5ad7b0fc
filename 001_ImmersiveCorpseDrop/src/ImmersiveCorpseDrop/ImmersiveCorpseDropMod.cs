/*
 * Makes a close-range interaction with a harvested corpse drop the corpse's stored items and make
 * it decay at once. The mod system applies the Harmony patches when the first side starts and
 * removes them when the last side is disposed. The prefix returns false in every case, so it fully
 * replaces OnInteract.
 */
namespace Draroza.ImmersiveCorpseDrop;

using HarmonyLib;
using System.Reflection;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

public class ImmersiveCorpseDropMod : ModSystem
{
    // Both sides share the patches in a single-player game: the first side to start applies them, the last to go removes them.
    private static int startedSides;

    public override void StartClientSide(ICoreClientAPI api)
    {
        base.StartClientSide(api);
        if (Interlocked.Increment(ref startedSides) == 1)
        {
            new Harmony("draroza:ImmersiveCorpseDropMod").PatchAll(Assembly.GetExecutingAssembly());
        }
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        if (Interlocked.Increment(ref startedSides) == 1)
        {
            new Harmony("draroza:ImmersiveCorpseDropMod").PatchAll(Assembly.GetExecutingAssembly());
        }
    }

    public override void Dispose()
    {
        if (Interlocked.Decrement(ref startedSides) == 0)
        {
            // Unpatching by this ID removes only the patches registered under it.
            new Harmony("draroza:ImmersiveCorpseDropMod").UnpatchAll("draroza:ImmersiveCorpseDropMod");
        }
    }
}

[HarmonyPatch(typeof(EntityBehaviorHarvestable))]
public static class ImmersiveCorpseDropPatch
{
    [HarmonyPatch("OnInteract")]
    [HarmonyPrefix]
    private static bool Prefix(EntityBehaviorHarvestable __instance, EntityAgent byEntity, ref InventoryGeneric ___inv)
    {
        // && binds tighter than ||, so each side is tested against its own limit: a squared
        // distance of 9 fails on the client but passes on the server.
        var canHarvestFromCloseRange =
            byEntity.World.Side == EnumAppSide.Client &&
            byEntity.Pos.SquareDistanceTo(__instance.entity.Pos) <= 5 ||
            byEntity.World.Side == EnumAppSide.Server &&
            byEntity.Pos.SquareDistanceTo(__instance.entity.Pos) <= 14;

        // An unharvested corpse or a distant player gets no interaction at all.
        if (!__instance.IsHarvested || !canHarvestFromCloseRange)
        {
            return false;
        }

        // The items are dropped here. False is always returned, so the game's own interaction never runs.
        ___inv?.DropAll(__instance.entity.Pos.XYZ);
        // Decay is forced only on entities that carry the dead-decay behavior.
        if (__instance.entity.GetBehavior<EntityBehaviorDeadDecay>() != null)
        {
            __instance.entity.GetBehavior<EntityBehaviorDeadDecay>().DecayNow();
        }

        return false;
    }
}
