/*
 * Loads and saves mod config classes through the game's mod config storage. ReadConfig loads the
 * named file. If the file is absent, it writes defaults and reloads them; if it loaded, it writes
 * it back through a clone so the file holds every current property. Any exception replaces the
 * file with defaults. Cloning calls a (api, previous) constructor by reflection, so every config
 * type must have one.
 */
using System;
using Vintagestory.API.Common;

namespace BloodTrail.src.Config;

public static class ModConfig
{
    public static T ReadConfig<T>(ICoreAPI api, string jsonConfig) where T : class, IModConfig
    {
        T config;
        try
        {
            config = LoadConfig<T>(api, jsonConfig);
            if (config == null)
            {
                GenerateConfig<T>(api, jsonConfig);
                config = LoadConfig<T>(api, jsonConfig);
            }
            else
            {
                // Rewriting a loaded config adds properties that are absent from the file and
                // writes back the values the constructor copies.
                GenerateConfig(api, jsonConfig, config);
            }
        }
        catch
        {
            // A file that fails to load, such as malformed JSON, is overwritten with defaults.
            GenerateConfig<T>(api, jsonConfig);
            config = LoadConfig<T>(api, jsonConfig);
        }

        return config;
    }

    public static void WriteConfig<T>(ICoreAPI api, string jsonConfig, T config) where T : class, IModConfig
    {
        GenerateConfig(api, jsonConfig, config);
    }

    private static T LoadConfig<T>(ICoreAPI api, string jsonConfig) where T : IModConfig
    {
        return api.LoadModConfig<T>(jsonConfig);
    }

    private static void GenerateConfig<T>(ICoreAPI api, string jsonConfig, T previousConfig = null) where T : class, IModConfig
    {
        var config = CloneConfig(api, previousConfig);
        api.StoreModConfig(config, jsonConfig);
    }

    private static T CloneConfig<T>(ICoreAPI api, T config = null) where T : class, IModConfig
    {
        // A null config produces an instance with default values.
        return (T)Activator.CreateInstance(typeof(T), api, config);
    }
}
