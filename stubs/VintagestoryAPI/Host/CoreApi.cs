// Stand-in for the game's engine: each side's core API, event loop, world and network end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.Host
{
    public abstract class CoreApi : ICoreAPI
    {
        internal readonly StandInGame Game;
        public readonly EventApi Events = new EventApi();
        public readonly GameWorld GameWorld;
        public readonly NetworkApi NetworkEnd;
        public readonly ModLoader Loader = new ModLoader();

        protected CoreApi(StandInGame game, EnumAppSide side)
        {
            Game = game;
            Side = side;
            Logger = new Logger($"[{side}]", game.LogLines);
            GameWorld = new GameWorld(this);
            NetworkEnd = new NetworkApi(this);
        }

        public EnumAppSide Side { get; }
        public ILogger Logger { get; }
        public IModLoader ModLoader => Loader;
        public Dictionary<string, object> ObjectCache { get; } = new();
        IWorldAccessor ICoreAPI.World => GameWorld;
        IEventAPI ICoreAPI.Event => Events;

        public void RegisterEntityBehaviorClass(string entityBehaviorName, Type entityBehavior) => Game.EntityBehaviorClasses[entityBehaviorName] = entityBehavior;

        public T LoadModConfig<T>(string filename)
        {
            string path = Path.Combine(Game.ModConfigPath, filename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public void StoreModConfig<T>(T jsonSerializeableData, string filename)
        {
            Directory.CreateDirectory(Game.ModConfigPath);
            File.WriteAllText(Path.Combine(Game.ModConfigPath, filename), JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
        }
    }

    public class ServerApi : CoreApi, ICoreServerAPI
    {
        public ServerApi(StandInGame game) : base(game, EnumAppSide.Server)
        {
        }

        public IServerEventAPI Event => Events;
        public IWorldAccessor World => GameWorld;
        public IServerNetworkAPI Network => NetworkEnd;
    }

    public class ClientApi : CoreApi, ICoreClientAPI
    {
        public ClientApi(StandInGame game) : base(game, EnumAppSide.Client)
        {
        }

        public IClientEventAPI Event => Events;
        public IClientWorldAccessor World => GameWorld;
        public IClientNetworkAPI Network => NetworkEnd;
    }

    /// <summary>One side's game loop in real time: tick listeners, callbacks, main-thread tasks and the event bus.</summary>
    public class EventApi : IServerEventAPI, IClientEventAPI
    {
        private sealed class Timer
        {
            public Action<float> Handler;
            public int Interval;
            public long Last;
            public long Next;
            public bool Once;
        }

        private readonly Dictionary<long, Timer> timers = new();
        private readonly Queue<Action> mainThreadTasks = new();
        private readonly List<(EventBusListenerDelegate Handler, double Priority, string Filter)> busListeners = new();
        private long nextTimerId = 1;

        public event PlayerDelegate PlayerJoin;
        public event Action BlockTexturesLoaded;
        public event MouseEventDelegate MouseDown;

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            return AddTimer(onGameTick, millisecondInterval, millisecondInterval + initialDelayOffsetMs, false);
        }

        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => AddTimer(onDelayedCallback, millisecondDelay, millisecondDelay, true);

        public void UnregisterGameTickListener(long listenerId) => timers.Remove(listenerId);

        public void EnqueueMainThreadTask(Action action, string code) => mainThreadTasks.Enqueue(action);

        public void RegisterEventBusListener(EventBusListenerDelegate onEvent, double priority = 0.5, string filterByEventName = null)
        {
            busListeners.Add((onEvent, priority, filterByEventName));
            busListeners.Sort((left, right) => right.Priority.CompareTo(left.Priority));
        }

        public void UnregisterEventBusListener(EventBusListenerDelegate handler) => busListeners.RemoveAll(listener => listener.Handler == handler);

        public void PushEvent(string eventName, IAttribute data = null)
        {
            var handling = EnumHandling.PassThrough;
            foreach (var listener in busListeners.Where(listener => listener.Filter == null || listener.Filter == eventName).ToList())
            {
                listener.Handler(eventName, ref handling, data);
                if (handling == EnumHandling.PreventSubsequent)
                {
                    return;
                }
            }
        }

        internal void TriggerPlayerJoin(IServerPlayer player) => PlayerJoin?.Invoke(player);

        internal void TriggerBlockTexturesLoaded() => BlockTexturesLoaded?.Invoke();

        internal void TriggerMouseDown(MouseEvent e) => MouseDown?.Invoke(e);

        /// <summary>Runs the tasks queued before this tick, then each listener and callback that is due.</summary>
        internal void Tick()
        {
            for (int count = mainThreadTasks.Count; count > 0; count--)
            {
                mainThreadTasks.Dequeue()();
            }

            long now = Now;
            foreach (long id in timers.Keys.ToList())
            {
                if (!timers.TryGetValue(id, out Timer timer) || now < timer.Next)
                {
                    continue;
                }
                float dt = (now - timer.Last) / 1000f;
                (timer.Last, timer.Next) = (now, now + timer.Interval);
                if (timer.Once)
                {
                    timers.Remove(id);
                }
                timer.Handler(dt);
            }
        }

        /// <summary>Wall-clock milliseconds, the clock that the mods compare times with.</summary>
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private long AddTimer(Action<float> handler, int interval, int firstDelay, bool once)
        {
            long now = Now;
            timers[nextTimerId] = new Timer { Handler = handler, Interval = interval, Last = now, Next = now + firstDelay, Once = once };
            return nextTimerId++;
        }
    }

    /// <summary>One side's view of the single world: blocks, block entities and items are shared, entities are per side.</summary>
    public class GameWorld : IClientWorldAccessor, IBlockAccessor
    {
        private readonly CoreApi api;
        public readonly Dictionary<long, Entity> LoadedEntities = new();
        public readonly List<SimpleParticleProperties> SpawnedParticles = new();

        public GameWorld(CoreApi api)
        {
            this.api = api;
        }

        public EnumAppSide Side => api.Side;
        public ICoreAPI Api => api;
        public IBlockAccessor BlockAccessor => this;
        public List<GridRecipe> GridRecipes => api.Game.GridRecipes;
        public List<CollectibleObject> Collectibles => api.Game.Collectibles.Values.ToList();
        public IClientPlayer Player => api.Game.Player;

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            return api.Events.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
        }

        public void UnregisterGameTickListener(long listenerId) => api.Events.UnregisterGameTickListener(listenerId);

        /// <summary>
        /// This stub only records the properties for tests to read, while the game spawns the
        /// particles.
        /// </summary>
        public void SpawnParticles(SimpleParticleProperties particlePropertiesProvider) => SpawnedParticles.Add(particlePropertiesProvider);

        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position)
        {
            var entity = new EntityItem { EntityId = api.Game.NextEntityId++, Api = api, Itemstack = itemstack.Clone() };
            (entity.Pos.X, entity.Pos.Y, entity.Pos.Z) = (position.X, position.Y, position.Z);
            LoadedEntities[entity.EntityId] = entity;
            return entity;
        }

        public void DespawnEntity(Entity entity, EntityDespawnData despawnData)
        {
            if (!LoadedEntities.Remove(entity.EntityId))
            {
                return;
            }
            foreach (EntityBehavior behavior in entity.SidedBehaviors.ToList())
            {
                behavior.OnEntityDespawn(despawnData);
            }
            if (entity.ClientCopy != null)
            {
                entity.ClientCopy.World.DespawnEntity(entity.ClientCopy, despawnData);
            }
        }

        public Item GetItem(AssetLocation itemCode) => api.Game.Collectibles.GetValueOrDefault(itemCode) as Item;

        public Block GetBlock(BlockPos pos) => api.Game.Blocks.GetValueOrDefault(pos) ?? api.Game.Air;

        public BlockEntity GetBlockEntity(BlockPos position) => api.Game.BlockEntities.GetValueOrDefault(position);

        /// <summary>
        /// Every position and mode gets the same single rainfall value here. The game computes the
        /// climate for the given position.
        /// </summary>
        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode) => new ClimateCondition { Rainfall = api.Game.Rainfall };
    }

    public class NetworkApi : IServerNetworkAPI, IClientNetworkAPI
    {
        private readonly CoreApi api;
        internal readonly Dictionary<string, NetworkChannel> Channels = new();

        public NetworkApi(CoreApi api)
        {
            this.api = api;
        }

        IServerNetworkChannel IServerNetworkAPI.RegisterChannel(string channelName) => Channels[channelName] = new NetworkChannel(api, channelName);

        IClientNetworkChannel IClientNetworkAPI.RegisterChannel(string channelName) => Channels[channelName] = new NetworkChannel(api, channelName);

        IServerNetworkChannel IServerNetworkAPI.GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);

        IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);
    }

    /// <summary>A channel's end on one side; each packet crosses to the other side through protobuf-net.</summary>
    public class NetworkChannel : IServerNetworkChannel, IClientNetworkChannel
    {
        private readonly CoreApi api;
        private readonly string name;
        private readonly HashSet<Type> messageTypes = new();
        private readonly Dictionary<Type, Action<IServerPlayer, object>> handlers = new();

        public NetworkChannel(CoreApi api, string name)
        {
            this.api = api;
            this.name = name;
        }

        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType(Type type) => Register(type);

        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType(Type type) => Register(type);

        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler)
        {
            handlers[typeof(T)] = (player, packet) => handler(player, (T)packet);
            return this;
        }

        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
        {
            handlers[typeof(T)] = (player, packet) => handler((T)packet);
            return this;
        }

        public void SendPacket<T>(T message) => Deliver(api.Game.Server, message, api.Game.Player);

        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            // Only the one local player can receive a packet here, so any other listed player gets
            // nothing. The game sends the packet to each listed player.
            if (players.Contains(api.Game.Player))
            {
                Deliver(api.Game.Client, message, null);
            }
        }

        public void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers) => SendPacket(message, api.Game.Players.Except(exceptPlayers).ToArray());

        private NetworkChannel Register(Type type)
        {
            messageTypes.Add(type);
            return this;
        }

        private void Deliver<T>(CoreApi receiver, T message, IServerPlayer fromPlayer)
        {
            if (!messageTypes.Contains(typeof(T)))
            {
                throw new InvalidOperationException($"Message type {typeof(T)} is not registered on channel {name}.");
            }
            using var stream = new MemoryStream();
            Serializer.Serialize(stream, message);
            stream.Position = 0;
            object copy = Serializer.Deserialize<T>(stream);
            if (receiver.NetworkEnd.Channels.GetValueOrDefault(name) is { } channel && channel.handlers.TryGetValue(typeof(T), out var handler))
            {
                handler(fromPlayer, copy);
            }
        }
    }
}
