/*
 * Wires the mod into the game. Each side loads its own config file before startup, the ConfigLib
 * and Integrated Mod Manager hooks are attached when those mods are enabled, and both bleeding
 * behaviors are registered by name. Client and server register the same config channel and message
 * type; the server pushes its config to each joining player, and later edits flow through the
 * handlers in ClientServerConfigSync. Static members hold the APIs and configs so that behaviors
 * and handlers can reach them without a reference to this system.
 */
using BloodTrail.src.Client;
using BloodTrail.src.Config;
using BloodTrail.src.managers;
using BloodTrail.src.Server;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace BloodTrail
{
    public class Core : ModSystem
    {
        // Config Files
        public const string ConfigServerName = "BloodTrail-Server.json";
        public const string ConfigClientName = "BloodTrail-Client.json";

        public static ICoreAPI Api;
        public static ICoreServerAPI sApi;
        /// <summary>
        /// The last config received from the server; the ConfigLib Restore button copies from it.
        /// </summary>
        public static ConfigServer OriginalConfigServer { get; set; }
        public static ConfigServer ConfigServer { get; set; }
        public static ConfigClient ConfigClient { get; set; }

        public override void StartPre(ICoreAPI api)
        {
            // "Import" the configuration
            switch (api.Side)
            {
                case EnumAppSide.Server:
                    // Only one config is read per side, so on a client ConfigServer stays unset
                    // until the server's config arrives, and a server never reads ConfigClient
                    // here.
                    ConfigServer = ModConfig.ReadConfig<ConfigServer>(api, ConfigServerName);
                    break;
                case EnumAppSide.Client:
                    ConfigClient = ModConfig.ReadConfig<ConfigClient>(api, ConfigClientName);
                    break;
                default:
                    break;
            }

            // Load ConfigLib Compatibility
            if (api.ModLoader.IsModEnabled("configlib"))
            {
                // The instance is discarded; its constructor does the registration.
                ConfigLibCompatibility _ = new(api);
            }

            // Register with Integrated Mod Manager if present
            if (api.ModLoader.IsModEnabled("integratedmodmanager"))
            {
                // Kept in a field so Dispose can unregister the same delegate.
                _immListener = (string eventName, ref EnumHandling handling, IAttribute data) =>
                    IMMCompatibility.OnLiveConfigReload(api, eventName, ref handling, data);
                api.Event.RegisterEventBusListener(_immListener, 0.5, "imm.bloodtrail");
            }
        }

        // Not just client tho
        public override void Start(ICoreAPI api)
        {
            // Start runs on both sides, so Api holds the API of the side this instance runs on.
            Api = api; // shared api
            base.Start(api);
            // Register entity behaviors if needed
            api.RegisterEntityBehaviorClass("EntityBleedingBehaviorParticles", typeof(EntityBleedingBehaviorParticles));
            api.RegisterEntityBehaviorClass("EntityBleedingBehavior", typeof(EntityBleedingBehavior));
        }



        public override void StartClientSide(ICoreClientAPI capi)
        {
            // Client part
            capi.Network.RegisterChannel(ClientServerConfigSync.Channel).RegisterMessageType(typeof(ClientServerConfigSync.NetworkApiConfigClientServerSync));
            // The message type is registered the same way on both sides so that each side
            // recognizes the packet class.
            ClientServerConfigSync.clientChannel = capi.Network.GetChannel(ClientServerConfigSync.Channel);
            ClientServerConfigSync.clientChannel.SetMessageHandler<ClientServerConfigSync.NetworkApiConfigClientServerSync>(ClientServerConfigSync.OnClientReceivedConfig);
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sApi = api; // shared api

            // Server part
            api.Network.RegisterChannel(ClientServerConfigSync.Channel).RegisterMessageType(typeof(ClientServerConfigSync.NetworkApiConfigClientServerSync));
            ClientServerConfigSync.serverChannel = api.Network.GetChannel(ClientServerConfigSync.Channel);
            ClientServerConfigSync.serverChannel.SetMessageHandler<ClientServerConfigSync.NetworkApiConfigClientServerSync>(ClientServerConfigSync.OnServerReceivedConfig);

            // Each joining player gets the server's current config, which OnClientReceivedConfig
            // applies and keeps as its restore point.
            api.Event.PlayerJoin += (player) =>
            {
                ClientServerConfigSync.serverChannel.SendPacket(new ClientServerConfigSync.NetworkApiConfigClientServerSync
                {
                    ConfigData = JsonConvert.SerializeObject(ConfigServer)
                }, player);
            };
        }

        public override void Dispose()
        {
            BloodTrailTickManager.Dispose();
            if (_immListener != null && Api != null)
            {
                // Copied to a local because the field is cleared before the queued task runs.
                var immListener = _immListener;
                Api.Event.EnqueueMainThreadTask(() => {
                    Api.Event.UnregisterEventBusListener(immListener);
                }, "Unregister IMM listener");
                _immListener = null;
            }
        }

        private EventBusListenerDelegate _immListener;
    }
}
