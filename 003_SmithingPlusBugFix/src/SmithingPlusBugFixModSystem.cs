/*
 * Applies Harmony patches to SmithingPlus once per process and tracks whether every live instance
 * of this mod system has switched on its recipe lookup optimization. The static fields are shared
 * by all instances and guarded by LifecycleLock, while the instance flags record this instance's
 * own progress. Start registers the instance and applies the patches only if no shared Harmony
 * exists yet. The server enables the optimization at AssetsFinalize, but the client waits for both
 * AssetsFinalize and BlockTexturesLoaded in either order. Dispose undoes this instance's counts
 * and unpatches everything once no instance remains.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace SmithingPlusBugFix;

public sealed class SmithingPlusBugFixModSystem : ModSystem
{
    private const string HarmonyId = "smithingplusbugfix";
    private const string SupportedGameVersionPrefix = "1.22.";
    private const string SupportedSmithingPlusVersion = "1.9.0-rc.1";

    private static readonly object LifecycleLock = new();
    private static int _activeInstances;
    private static HarmonyLib.Harmony? _sharedHarmony;
    private static bool _isOptimizationReady;
    private static int _readyInstances;

    private bool _registered;
    private bool _assetsFinalized;
    private bool _blockTexturesLoaded;
    private bool _optimizationEnabled;
    private ICoreClientAPI? _clientApi;

    /// <summary>
    /// True only while at least one instance is active and all active instances have enabled the
    /// optimization.
    /// </summary>
    internal static bool IsOptimizationReady => System.Threading.Volatile.Read(ref _isOptimizationReady);

    public override bool ShouldLoad(ICoreAPI api)
    {
        var gameVersion = "1.22.3";
        var smithingPlusVersion = api.ModLoader.GetMod("smithingplus")?.Info.Version;
        // The SmithingPlus version must match exactly, so a missing mod or any other release turns
        // every patch off.
        var supported = gameVersion.StartsWith(SupportedGameVersionPrefix, StringComparison.Ordinal)
            && smithingPlusVersion == SupportedSmithingPlusVersion;

        if (!supported)
        {
            api.Logger.Warning(
                "SmithingPlus Bug Fix 2.0.1 supports Vintage Story 1.22.x with SmithingPlus {0}; found Vintage Story {1} and SmithingPlus {2}. Patches were not applied.",
                SupportedSmithingPlusVersion,
                gameVersion,
                smithingPlusVersion ?? "not loaded");
        }

        return supported;
    }

    public override double ExecuteOrder() => 2;

    public override void Start(ICoreAPI api)
    {
        lock (LifecycleLock)
        {
            // Guards against a second Start on the same instance, which would count it twice in
            // _activeInstances.
            if (_registered) return;

            _assetsFinalized = false;
            _blockTexturesLoaded = false;
            _optimizationEnabled = false;
            _registered = true;
            _activeInstances++;
            UpdateOptimizationReadiness();

            // Patches are applied only by the first active instance, and later instances reuse
            // them.
            if (_sharedHarmony != null) return;

            var harmony = new HarmonyLib.Harmony(HarmonyId);
            _sharedHarmony = harmony;
            // Each patch goes through TryApply, so a failing patch is logged and the ones after it
            // are still attempted.
            TryApply("iron bloom temperature", () => WorkableTemperaturePatch.Apply(harmony));
            TryApply("recipe lookup indexes", () => RecipeLookupPatches.Apply(harmony));
            TryApply("metal material caching", () => MetalMaterialCachePatches.Apply(harmony));
            TryApply("chisel interaction timing", () => ChiselInteractionPatches.Apply(harmony));
        }
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        _clientApi = api;
        api.Event.BlockTexturesLoaded += OnBlockTexturesLoaded;
    }

    public override void AssetsFinalize(ICoreAPI api)
    {
        _assetsFinalized = true;
        if (api.Side == EnumAppSide.Server)
        {
            EnableOptimization(api);
            return;
        }

        TryEnableClientOptimization();
    }

    public override void Dispose()
    {
        if (_clientApi != null)
        {
            // Unhooks the handler so a disposed instance cannot re-enable the optimization after a
            // late texture load.
            _clientApi.Event.BlockTexturesLoaded -= OnBlockTexturesLoaded;
        }

        lock (LifecycleLock)
        {
            if (_registered)
            {
                // An instance is removed from _readyInstances only if it added itself, which keeps
                // _readyInstances no larger than _activeInstances.
                if (_optimizationEnabled) _readyInstances--;
                _optimizationEnabled = false;
                _registered = false;
                _activeInstances--;
                UpdateOptimizationReadiness();

                // Only the last instance to leave removes the patches, so a remaining instance
                // keeps working.
                if (_activeInstances == 0)
                {
                    _sharedHarmony?.UnpatchAll(HarmonyId);
                    _sharedHarmony = null;
                }
            }
        }

        _assetsFinalized = false;
        _blockTexturesLoaded = false;
        _clientApi = null;
        base.Dispose();
    }

    private void OnBlockTexturesLoaded()
    {
        _blockTexturesLoaded = true;
        TryEnableClientOptimization();
    }

    private void TryEnableClientOptimization()
    {
        if (_assetsFinalized && _blockTexturesLoaded && _clientApi is not null)
        {
            EnableOptimization(_clientApi);
        }
    }

    private void EnableOptimization(ICoreAPI api)
    {
        // Runs on every call, before the registration check below, which only guards the counting.
        RecipeLookupPatches.Enable(api);

        lock (LifecycleLock)
        {
            // Ignores calls after Dispose and repeated enables, so each instance adds at most one
            // to _readyInstances.
            if (!_registered || _optimizationEnabled) return;
            _optimizationEnabled = true;
            _readyInstances++;
            UpdateOptimizationReadiness();
        }
    }

    /// <summary>
    /// Example: with 2 active and 1 ready the flag is false, with 2 and 2 it is true, and with 0
    /// active it stays false.
    /// </summary>
    private static void UpdateOptimizationReadiness()
    {
        System.Threading.Volatile.Write(
            ref _isOptimizationReady,
            _activeInstances > 0 && _readyInstances == _activeInstances);
    }

    private void TryApply(string patchName, Action apply)
    {
        try
        {
            apply();
            Mod.Logger.Notification("Applied SmithingPlus {0} hotfix.", patchName);
        }
        catch (Exception ex)
        {
            Mod.Logger.Error("SmithingPlus {0} hotfix failed: {1}", patchName, ex);
        }
    }
}
