// Stand-in for the Vintage Story API: the server and client sides, their events, players and network channels.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public delegate void PlayerDelegate(IServerPlayer byPlayer);

    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

    public static class Privilege
    {
        public const string controlserver = "controlserver";
    }

    public interface IServerPlayer : IPlayer
    {
        bool HasPrivilege(string privilegeCode);
        void SendLocalisedMessage(int groupId, string message, params object[] args);
    }

    public interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerJoin;
    }

    public interface IServerNetworkChannel
    {
        IServerNetworkChannel RegisterMessageType(Type type);
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
        void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers);
    }

    public interface IServerNetworkAPI
    {
        IServerNetworkChannel RegisterChannel(string channelName);
        IServerNetworkChannel GetChannel(string channelName);
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
        IServerNetworkAPI Network { get; }
    }
}

namespace Vintagestory.API.Client
{
    public delegate void NetworkServerMessageHandler<T>(T packet);

    public delegate void MouseEventDelegate(MouseEvent e);

    public class MouseEvent
    {
        public EnumMouseButton Button;
        public bool Handled;
    }

    public interface IClientPlayer : IPlayer
    {
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
    }

    public interface IClientEventAPI : IEventAPI
    {
        event Action BlockTexturesLoaded;
        event MouseEventDelegate MouseDown;
    }

    public interface IClientNetworkChannel
    {
        IClientNetworkChannel RegisterMessageType(Type type);
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }

    public interface IClientNetworkAPI
    {
        IClientNetworkChannel RegisterChannel(string channelName);
        IClientNetworkChannel GetChannel(string channelName);
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientEventAPI Event { get; }
        new IClientWorldAccessor World { get; }
        IClientNetworkAPI Network { get; }
    }
}

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public static int CurrentChatGroup = -1;
    }

    /// <summary>Translations from the loaded mods' assets/&lt;domain&gt;/lang/en.json; a missing key answers itself.</summary>
    public static class Lang
    {
        internal static readonly Dictionary<string, string> Entries = new();

        public static string Get(string key, params object[] args)
        {
            string domainKey = key.Contains(':') ? key : "game:" + key;
            return Entries.TryGetValue(domainKey, out string text) ? string.Format(text, args) : key;
        }
    }
}

namespace Vintagestory.API.Util
{
    public static class StringUtil
    {
        public static bool StartsWithFast(this string value, string reference) => value.StartsWith(reference, StringComparison.Ordinal);
    }
}
