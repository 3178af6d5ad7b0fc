// Stand-in for the Vintage Story API: mod systems, the mod loader, the core API and its logger.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide
    {
        Server = 1,
        Client = 2,
        Universal = 3
    }

    public enum EnumHandling
    {
        PassThrough,
        PreventSubsequent
    }

    public abstract class ModSystem
    {
        public Mod Mod { get; internal set; }

        public virtual bool ShouldLoad(ICoreAPI api) => true;

        public virtual double ExecuteOrder() => 0.1;

        public virtual void StartPre(ICoreAPI api)
        {
        }

        public virtual void Start(ICoreAPI api)
        {
        }

        public virtual void StartServerSide(Server.ICoreServerAPI api)
        {
        }

        public virtual void StartClientSide(Client.ICoreClientAPI api)
        {
        }

        public virtual void AssetsFinalize(ICoreAPI api)
        {
        }

        public virtual void Dispose()
        {
        }
    }

    public class ModInfo
    {
        public string ModID { get; set; }
        public string Version { get; set; }
    }

    public class Mod
    {
        public ModInfo Info { get; internal set; }
        public ILogger Logger { get; internal set; }
        internal Assembly[] Assemblies = Array.Empty<Assembly>();
    }

    public interface IModLoader
    {
        Mod GetMod(string modID);
        bool IsModEnabled(string modID);
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }

    public class ModLoader : IModLoader
    {
        public readonly List<Mod> Mods = new();
        public readonly List<ModSystem> Systems = new();

        public Mod GetMod(string modID) => Mods.FirstOrDefault(mod => mod.Info.ModID == modID);

        public bool IsModEnabled(string modID) => GetMod(modID) != null;

        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
        {
            return (T)Systems.FirstOrDefault(system => withInheritance ? system is T : system.GetType() == typeof(T));
        }
    }

    public interface ILogger
    {
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
    }

    /// <summary>Prints each line as "[side] Level: [source] message" and keeps it for the host.</summary>
    public class Logger : ILogger
    {
        private readonly string prefix;
        private readonly List<string> lines;

        public Logger(string prefix, List<string> lines)
        {
            this.prefix = prefix;
            this.lines = lines;
        }

        public void Notification(string format, params object[] args) => Log("Notification", format, args);

        public void Warning(string format, params object[] args) => Log("Warning", format, args);

        public void Error(string format, params object[] args) => Log("Error", format, args);

        /// <summary>
        /// This stub prints each line to the console and adds it, under a lock, to a list shared
        /// with the host, instead of writing the game's log files.
        /// </summary>
        private void Log(string level, string format, object[] args)
        {
            string line = $"{prefix} {level}: {(args.Length == 0 ? format : string.Format(format, args))}";
            lock (lines)
            {
                lines.Add(line);
            }
            Console.WriteLine(line);
        }
    }

    public delegate void EventBusListenerDelegate(string eventName, ref EnumHandling handling, IAttribute data);

    public interface IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
        void EnqueueMainThreadTask(Action action, string code);
        void RegisterEventBusListener(EventBusListenerDelegate onEvent, double priority = 0.5, string filterByEventName = null);
        void UnregisterEventBusListener(EventBusListenerDelegate handler);
        void PushEvent(string eventName, IAttribute data = null);
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        IEventAPI Event { get; }
        ILogger Logger { get; }
        IModLoader ModLoader { get; }
        Dictionary<string, object> ObjectCache { get; }
        void RegisterEntityBehaviorClass(string entityBehaviorName, Type entityBehavior);
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
    }
}
