/*
 * Carries the server config between sides as a JSON string inside a single protobuf message on one
 * named channel. A client applies what it receives and keeps a second copy as its restore point.
 * The server accepts edits only from players with the controlserver privilege, saves them to its
 * file, then broadcasts the same packet so every client updates.
 */
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace BloodTrail.src.Config
{
    internal class ClientServerConfigSync
    {
        public static IServerNetworkChannel serverChannel;
        public static IClientNetworkChannel clientChannel;

        public static readonly string Channel = "bloodtrail_config";

        [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
        public class NetworkApiConfigClientServerSync
        {
            public string ConfigData;
        }

        public static void OnClientReceivedConfig(NetworkApiConfigClientServerSync packet)
        {
            if (string.IsNullOrEmpty(packet.ConfigData))
            {
                return;
            }
            var config = Newtonsoft.Json.JsonConvert.DeserializeObject<ConfigServer>(packet.ConfigData);
            if (config is null)
            {
                return;
            }
            // Update local config with received server config
            Core.ConfigServer = config;
            // Deserialized a second time so the restore baseline is a separate object from the
            // live config that the settings page edits.
            Core.OriginalConfigServer = Newtonsoft.Json.JsonConvert.DeserializeObject<ConfigServer>(packet.ConfigData) ?? config; // deep copy
        }

        public static void OnServerReceivedConfig(IServerPlayer player, NetworkApiConfigClientServerSync packet)
        {
            if (string.IsNullOrEmpty(packet.ConfigData))
            {
                return;
            }
            if (!player.HasPrivilege(Privilege.controlserver))
            {
                // Treat it as if the player made a chat command
                player.SendLocalisedMessage(GlobalConstants.CurrentChatGroup, "bloodtrail:missing-permission");
                return;
            }
            var config = Newtonsoft.Json.JsonConvert.DeserializeObject<ConfigServer>(packet.ConfigData);
            if (config is null)
            {
                return;
            }
            Core.ConfigServer = config;
            ModConfig.WriteConfig(Core.sApi, Core.ConfigServerName, Core.ConfigServer);
            // The broadcast reaches every connected client, the sender included, so the editor's
            // local copy is replaced by the accepted config.
            serverChannel.BroadcastPacket(packet); // sync to all
        }
    }
}
