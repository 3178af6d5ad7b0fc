/*
 * Server-side bleeding settings: duration, whether only player-caused hits count, a damage
 * threshold, a chance from 0 to 100, and optional damage over time. ModConfig creates this class
 * by reflection with (api, previous); a non-null previous config has all its values copied, so
 * rewriting the file keeps the user's values while any property not copied keeps its default.
 */
using System;
using Vintagestory.API.Common;

namespace BloodTrail.src.Config;

public class ConfigServer : IModConfig
{
    public int BleedingDuration { get; set; } = 13;
    public bool CausedByPlayer { get; set; } = true;
    public float DamageThreshold { get; set; } = 1.0f;

    private int _bleedingChance = 100;
    public int BleedingChance
    {
        get => _bleedingChance;
        // Out-of-range values are clamped, e.g. 150 becomes 100 and -5 becomes 0; copying at
        // construction also goes through this setter.
        set => _bleedingChance = Math.Clamp(value, 0, 100);
    }

    public bool BleedDamageEnabled { get; set; }
    public float BleedDamageTick { get; set; } = 1.0f;
    public float BleedDamage { get; set; } = 0.17f;
    public ConfigServer(ICoreAPI api, ConfigServer previousConfig = null)
    {
        // With no previous config, the defaults above stand.
        if (previousConfig == null) return;
        BleedingDuration = previousConfig.BleedingDuration;
        CausedByPlayer = previousConfig.CausedByPlayer;
        DamageThreshold = previousConfig.DamageThreshold;
        BleedingChance = previousConfig.BleedingChance;
        BleedDamageEnabled = previousConfig.BleedDamageEnabled;
        BleedDamageTick = previousConfig.BleedDamageTick;
        BleedDamage = previousConfig.BleedDamage;
    }
}
