/*
 * Holds the client's particle display settings and builds the ConfigLib settings pages for both
 * the server config and the client config. Each page callback first applies the Save, Restore and
 * Defaults buttons and then draws ImGui widgets bound to Core.ConfigServer or Core.ConfigClient,
 * so edits change those live objects at once. Server edits reach the server only on Save, sent as
 * JSON over the sync channel, while client edits are written to the local config file. Small
 * helpers draw each widget with a localized label, a tooltip and an optional lower bound.
 */
using System.Numerics;
using BloodTrail.src.Server;
using ImGuiNET;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace BloodTrail.src.Config
{
    /// <summary>
    /// Per-client particle settings; the property initializers are the defaults used whenever no
    /// previous config is given.
    /// </summary>
    public class ConfigClient : IModConfig
    {
        public bool BleedEffect { get; set; } = true;
        public int BleedTickInMS { get; set; } = 80;
        public float BloodDuration { get; set; } = 10;
        public float BleedDurationAfterDeath { get; set; } = 3;
        public float BloodDurationUnderRain { get; set; } = 5;

        public int MinBloodParticlesAmount { get; set; } = 1;
        public int MinBloodParticleAmountRunning { get; set; } = 3;
        public int MaxBloodParticlesAmount { get; set; } = 3;
        public int MaxBloodParticlesAmountRunning { get; set; } = 7;

        public float MinBloodParticlesSize { get; set; } = 0.3f;
        public float MaxBloodParticlesSize { get; set; } = 0.6f;
        public float MaxBloodParticlesSizeRunning { get; set; } = 0.8f;
        public float BloodSpread { get; set; } = 0.05f;
        public bool DisappearInWater { get; set; } = true;
        public bool AffectedByRain { get; set; } = true;
        public bool AffectedByRunning { get; set; } = true;
        public bool ConfettiBlood { get; set; } = false;
        public bool RainbowBlood { get; set; } = false;

        public Vector4 BloodParticlesColor { get; set; } = new Vector4(1f, 0.00f, 0.00f, 13f);

        /// <summary>
        /// With no previous config the object keeps the initializer defaults, which is how the
        /// Defaults button resets it; otherwise every setting is copied across one by one, so a
        /// newly added property must also be copied here.
        /// </summary>
        public ConfigClient(ICoreAPI api, ConfigClient previousConfig = null)
        {
            if (previousConfig == null)
            {
                return;
            }
            BleedEffect = previousConfig.BleedEffect;
            BleedTickInMS = previousConfig.BleedTickInMS;
            BloodDuration = previousConfig.BloodDuration;
            BleedDurationAfterDeath = previousConfig.BleedDurationAfterDeath;
            BloodDurationUnderRain = previousConfig.BloodDurationUnderRain;
            MinBloodParticlesAmount = previousConfig.MinBloodParticlesAmount;
            MinBloodParticleAmountRunning = previousConfig.MinBloodParticleAmountRunning;
            MaxBloodParticlesAmount = previousConfig.MaxBloodParticlesAmount;
            MaxBloodParticlesAmountRunning = previousConfig.MaxBloodParticlesAmountRunning;
            MinBloodParticlesSize = previousConfig.MinBloodParticlesSize;
            MaxBloodParticlesSize = previousConfig.MaxBloodParticlesSize;
            MaxBloodParticlesSizeRunning = previousConfig.MaxBloodParticlesSizeRunning;
            BloodSpread = previousConfig.BloodSpread;
            DisappearInWater = previousConfig.DisappearInWater;
            AffectedByRain = previousConfig.AffectedByRain;
            AffectedByRunning = previousConfig.AffectedByRunning;
            ConfettiBlood = previousConfig.ConfettiBlood;
            RainbowBlood = previousConfig.RainbowBlood;
            BloodParticlesColor = previousConfig.BloodParticlesColor;
        }
    }
    /// <summary>
    /// Both pages are registered in the constructor, so creating the object is all the caller needs
    /// to do.
    /// </summary>
    public class ConfigLibCompatibility
    {
        private const string settingPrefix = "bloodtrail:Config.Setting.";
        private const string hintPrefix = "bloodtrail:Config.Hint.";

        public ConfigLibCompatibility(ICoreAPI api)
        {
            // ConfigLib calls the callback with the page id and the button states, and each Edit
            // method applies the buttons and then draws the widgets for that call.
            api.ModLoader.GetModSystem<ConfigLib.ConfigLibModSystem>(true).RegisterCustomConfig(
                Lang.Get("bloodtrail:bloodtrail-server"),
                (id, buttons) => EditConfigServer(id, buttons, api)
            );
            api.ModLoader.GetModSystem<ConfigLib.ConfigLibModSystem>(true).RegisterCustomConfig(
                Lang.Get("bloodtrail:bloodtrail-client"),
                (id, buttons) => EditConfigClient(id, buttons, api)
            );
        }

        /// <summary>
        /// Edits change Core.ConfigServer in place; nothing reaches the server until Save, which
        /// sends the whole config as JSON and leaves the server to check the privilege, store it
        /// and echo it back to all clients.
        /// </summary>
        private void EditConfigServer(string id, ConfigLib.ControlButtons buttons, ICoreAPI api)
        {
            if (buttons.Save)
            {
                ClientServerConfigSync.NetworkApiConfigClientServerSync packet = new()
                {
                    ConfigData = Newtonsoft.Json.JsonConvert.SerializeObject(Core.ConfigServer)
                };

                // Falls back to looking the channel up through the client API when the static
                // field is not set, and the cast requires api to be a client API.
                if (ClientServerConfigSync.clientChannel is not null)
                {
                    ClientServerConfigSync.clientChannel.SendPacket(packet);
                }
                else
                {
                    ((ICoreClientAPI)api).Network.GetChannel(ClientServerConfigSync.Channel).SendPacket(packet);
                }
            }

            if (buttons.Restore)
            {
                if (Core.OriginalConfigServer is not null)
                {
                    // Round-tripping through JSON gives a fresh copy, so later edits on the page
                    // do not alter the baseline and Restore can be pressed again.
                    var restoredConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<ConfigServer>(
                        Newtonsoft.Json.JsonConvert.SerializeObject(Core.OriginalConfigServer));

                    if (restoredConfig is not null)
                    {
                        Core.ConfigServer = restoredConfig;
                    }
                }
                else
                {
                    Core.ConfigServer = ModConfig.ReadConfig<ConfigServer>(api, Core.ConfigServerName);
                }
            }

            if (buttons.Defaults)
            {
                // Defaults only resets the local copy; Save is still needed to send it to the
                // server.
                Core.ConfigServer = new ConfigServer(api);
            }

            if (Core.ConfigServer is not null)
            {
                BuildSettingsServer(Core.ConfigServer, id);
            }
        }

        private void EditConfigClient(string id, ConfigLib.ControlButtons buttons, ICoreAPI api)
        {
            // Client settings never leave this machine: Save writes the local file and Restore
            // rereads it, dropping unsaved edits.
            if (buttons.Save)
            {
                ModConfig.WriteConfig(api, Core.ConfigClientName, Core.ConfigClient);
            }
            if (buttons.Restore)
            {
                Core.ConfigClient = ModConfig.ReadConfig<ConfigClient>(api, Core.ConfigClientName);
            }
            if (buttons.Defaults)
            {
                Core.ConfigClient = new ConfigClient(api);
            }
            if (Core.ConfigClient is not null)
            {
                BuildSettingsClient(Core.ConfigClient, id);
            }
        }

        /// <summary>
        /// Each helper takes the current value and returns the edited one, which is assigned back
        /// because properties cannot be passed by ref to ImGui.
        /// </summary>
        private void BuildSettingsServer(ConfigServer config, string id)
        {
            // General Section (matches IMM config)
            ImGui.Indent();
            // A minimum of 1 keeps the stop timer in EntityBleedingBehavior, registered at
            // BleedingDuration * 1000 ms, at 1000 ms or more.
            config.BleedingDuration = OnInputInt(id, config.BleedingDuration, "BleedingDuration", minValue: 1);
            config.CausedByPlayer = OnCheckBox(id, config.CausedByPlayer, "CausedByPlayer");
            config.DamageThreshold = OnInputFloat(id, config.DamageThreshold, "DamageThreshold");
            config.BleedingChance = OnInputInt(id, config.BleedingChance, "BleedingChance");
            ImGui.Unindent();

            // Bleeding Tab
            if (ImGui.CollapsingHeader(Lang.Get(settingPrefix + "Tab.DOT")))
            {
                ImGui.Indent();
                config.BleedDamageEnabled = OnCheckBox(id, config.BleedDamageEnabled, "BleedDamageEnabled");
                // The minimum of 0.1 seconds matches the 100 ms interval of the shared tick, and
                // GlobalBleedTick applies at most one hit per call.
                config.BleedDamageTick = OnInputFloat(id, config.BleedDamageTick, "BleedDamageTick", 0.1f);
                config.BleedDamage = OnInputFloat(id, config.BleedDamage, "BleedDamage");
                ImGui.Unindent();
            }
        }

        /// <summary>
        /// Only the top toggle is always shown. The rest sit under collapsing headers and are drawn
        /// only while expanded, with Indent and Unindent paired inside so the indentation does not
        /// carry into later widgets.
        /// </summary>
        private void BuildSettingsClient(ConfigClient config, string id)
        {
            ImGui.Indent();
            config.BleedEffect = OnCheckBox(id, config.BleedEffect, "BleedEffect");
            ImGui.Unindent();

            // Config: Duration
            if (ImGui.CollapsingHeader(Lang.Get(settingPrefix + "Tab.Duration")))
            {
                ImGui.Indent();
                config.BleedTickInMS = OnInputInt(id, config.BleedTickInMS, "BleedTickInMS");
                config.BloodDuration = OnInputFloat(id, config.BloodDuration, "BloodDuration");
                config.BleedDurationAfterDeath = OnInputFloat(id, config.BleedDurationAfterDeath, "BleedDurationAfterDeath");
                config.BloodDurationUnderRain = OnInputFloat(id, config.BloodDurationUnderRain, "BloodDurationUnderRain");
                ImGui.Unindent();
            }

            // Config: Amount
            if (ImGui.CollapsingHeader(Lang.Get(settingPrefix + "Tab.Amount")))
            {
                ImGui.Indent();
                config.MinBloodParticlesAmount = OnInputInt(id, config.MinBloodParticlesAmount, "MinBloodParticlesAmount");
                config.MinBloodParticleAmountRunning = OnInputInt(id, config.MinBloodParticleAmountRunning, "MinBloodParticleAmountRunning");
                config.MaxBloodParticlesAmount = OnInputInt(id, config.MaxBloodParticlesAmount, "MaxBloodParticlesAmount");
                config.MaxBloodParticlesAmountRunning = OnInputInt(id, config.MaxBloodParticlesAmountRunning, "MaxBloodParticlesAmountRunning");
                ImGui.Unindent();
            }

            // Config: Size
            if (ImGui.CollapsingHeader(Lang.Get(settingPrefix + "Tab.Size")))
            {
                ImGui.Indent();
                config.MinBloodParticlesSize = OnInputFloat(id, config.MinBloodParticlesSize, "MinBloodParticlesSize");
                config.MaxBloodParticlesSize = OnInputFloat(id, config.MaxBloodParticlesSize, "MaxBloodParticlesSize");
                config.MaxBloodParticlesSizeRunning = OnInputFloat(id, config.MaxBloodParticlesSizeRunning, "MaxBloodParticlesSizeRunning");
                ImGui.Unindent();
            }

            // Config: Extra
            if (ImGui.CollapsingHeader(Lang.Get(settingPrefix + "Tab.Extra")))
            {
                ImGui.Indent();
                config.BloodSpread = OnInputFloat(id, config.BloodSpread, "BloodSpread");
                config.DisappearInWater = OnCheckBox(id, config.DisappearInWater, "DisappearInWater");
                config.AffectedByRain = OnCheckBox(id, config.AffectedByRain, "AffectedByRain");
                config.AffectedByRunning = OnCheckBox(id, config.AffectedByRunning, "AffectedByRunning");
                config.ConfettiBlood = OnCheckBox(id, config.ConfettiBlood, "ConfettiBlood");
                config.RainbowBlood = OnCheckBox(id, config.RainbowBlood, "RainbowBlood");
                // The picker edits all four components of the Vector4 on the local copy, which is
                // returned and assigned back.
                config.BloodParticlesColor = OnColorPicker(id, config.BloodParticlesColor, "BloodParticlesColor");
                ImGui.Unindent();
            }
        }

        /// <summary>
        /// The checkbox edits a local copy, so the caller's value changes only through the return.
        /// </summary>
        private bool OnCheckBox(string id, bool value, string name)
        {
            var val = value;
            // ImGui hides the text after ## and uses it only for the widget ID. Adding the name
            // and the page id keeps IDs unique even if two translations match, e.g. BloodSpread on
            // page abc becomes <translated text>##BloodSpread-abc.
            ImGui.Checkbox(Lang.Get(settingPrefix + name) + "##" + name + "-" + id, ref val);
            ImGui.SetItemTooltip(Lang.Get(hintPrefix + name));
            return val;
        }

        /// <summary>
        /// Clamps after the edit, so typing or stepping below minValue snaps back, e.g. -3 with the
        /// default minimum becomes 0; the buttons step by 1 and the fast step is 10.
        /// </summary>
        private int OnInputInt(string id, int value, string name, int minValue = 0)
        {
            var val = value;
            ImGui.InputInt(Lang.Get(settingPrefix + name) + "##" + name + "-" + id, ref val, 1, 10);
            ImGui.SetItemTooltip(Lang.Get(hintPrefix + name));
            if (val < minValue) { val = minValue; }
            return val;
        }

        /// <summary>
        /// Same clamp as OnInputInt, with steps of 0.01 and 1.0; the minimum defaults to 0, so
        /// negative durations, sizes or spread are raised to 0.
        /// </summary>
        private float OnInputFloat(string id, float value, string name, float minValue = 0)
        {
            var val = value;
            ImGui.InputFloat(Lang.Get(settingPrefix + name) + "##" + name + "-" + id, ref val, 0.01f, 1.0f);
            ImGui.SetItemTooltip(Lang.Get(hintPrefix + name));
            if (val < minValue) { val = minValue; }
            return val;
        }

        private Vector4 OnColorPicker(string id, Vector4 value, string name)
        {
            var val = value;
            ImGui.ColorPicker4(Lang.Get(settingPrefix + name) + "##" + name + "-" + id, ref val);
            ImGui.SetItemTooltip(Lang.Get(hintPrefix + name));
            return val;
        }
    }
}
