/*
 * Reacts to a live config reload. The server re-reads its config file and broadcasts it as JSON to
 * all clients. The client re-reads both files and sends its copy of the server config to the
 * server. Both sides use the static channels on ClientServerConfigSync, which must exist before
 * this event fires.
 */
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace BloodTrail.src.Config;

internal class IMMCompatibility
{
    public static void OnLiveConfigReload(ICoreAPI api, string eventName, ref EnumHandling handling, IAttribute data)
    {
        if (api.Side == EnumAppSide.Server)
        {
            // Replaces the shared server config first, so the broadcast carries the freshly loaded
            // values.
            Core.ConfigServer = ModConfig.ReadConfig<ConfigServer>(api, Core.ConfigServerName);

            var packet = new ClientServerConfigSync.NetworkApiConfigClientServerSync()
            {
                ConfigData = JsonConvert.SerializeObject(Core.ConfigServer)
            };
            ClientServerConfigSync.serverChannel.BroadcastPacket(packet);
        }

        if (api.Side == EnumAppSide.Client)
        {
            Core.ConfigClient = ModConfig.ReadConfig<ConfigClient>(api, Core.ConfigClientName);
            
            Core.ConfigServer = ModConfig.ReadConfig<ConfigServer>(api, Core.ConfigServerName);

            var packet = new ClientServerConfigSync.NetworkApiConfigClientServerSync()
            {
                ConfigData = JsonConvert.SerializeObject(Core.ConfigServer)
            };
            ClientServerConfigSync.clientChannel.SendPacket(packet);
        }
    }
}
