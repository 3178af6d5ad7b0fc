// Stand-in for the game's host: a single-player game with a server side and a client side in one process.
// It loads the mods from their folders (assembly, modinfo.json, assets), runs their ModSystems in the game's
// order, holds the world that the example or a test builds, and runs the game loop in real time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace Vintagestory.Host
{
    public sealed class StandInGame : IDisposable
    {
        public readonly List<string> LogLines = new();
        public readonly List<Mod> Mods = new();
        public readonly ServerApi Server;
        public readonly ClientApi Client;
        public readonly List<Player> Players = new();
        public readonly List<BarrelRecipe> BarrelRecipes = new();
        public readonly List<SmithingRecipe> SmithingRecipes = new();
        public readonly List<GridRecipe> GridRecipes = new();
        public readonly Dictionary<AssetLocation, CollectibleObject> Collectibles = new();
        public readonly Dictionary<BlockPos, Block> Blocks = new();
        public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new();
        public readonly Dictionary<AssetLocation, EntityProperties> EntityTypes = new();
        public readonly Block Air = new Block { Code = "game:air" };
        internal readonly Dictionary<string, Type> EntityBehaviorClasses = new();
        internal long NextEntityId = 1;
        private readonly List<JObject> patches = new();

        /// <summary>The ModConfig folder that LoadModConfig and StoreModConfig use.</summary>
        public string ModConfigPath;
        public float Rainfall;
        public Player Player;

        static StandInGame()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly => assembly.GetName().Name == new AssemblyName(args.Name).Name);
        }

        public StandInGame(string modConfigPath = null, string modsFolder = null)
        {
            ModConfigPath = modConfigPath ?? Path.Combine(Path.GetTempPath(), "standin-modconfig-" + Guid.NewGuid().ToString("N"));
            Server = new ServerApi(this);
            Client = new ClientApi(this);
            EntityBehaviorClasses["harvestable"] = typeof(EntityBehaviorHarvestable);
            EntityBehaviorClasses["deaddecay"] = typeof(EntityBehaviorDeadDecay);
            Lang.Entries.Clear();
            foreach (string folder in Directory.GetDirectories(modsFolder ?? FindModsFolder()).Order())
            {
                LoadMod(folder);
            }
        }

        /// <summary>The mods/ folder that the build fills, found upwards from the running program.</summary>
        public static string FindModsFolder()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "mods");
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }
            throw new DirectoryNotFoundException("No mods folder found; build the solution first.");
        }

        private void LoadMod(string folder)
        {
            var mod = new Mod
            {
                Info = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(Path.Combine(folder, "modinfo.json")))
            };
            mod.Assemblies = Directory.GetFiles(folder, "*.dll").Select(Assembly.LoadFrom).ToArray();
            Mods.Add(mod);

            string assets = Path.Combine(folder, "assets");
            foreach (string domain in Directory.Exists(assets) ? Directory.GetDirectories(assets) : Array.Empty<string>())
            {
                string lang = Path.Combine(domain, "lang", "en.json");
                if (File.Exists(lang))
                {
                    foreach (var entry in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(lang)))
                    {
                        Lang.Entries[Path.GetFileName(domain) + ":" + entry.Key] = entry.Value;
                    }
                }
                string patchFolder = Path.Combine(domain, "patches");
                foreach (string file in Directory.Exists(patchFolder) ? Directory.GetFiles(patchFolder, "*.json") : Array.Empty<string>())
                {
                    patches.AddRange(JArray.Parse(File.ReadAllText(file)).OfType<JObject>());
                }
            }
        }

        public Item AddItem(string code, int maxStackSize = 64, string attributesJson = null)
        {
            var item = new Item { Id = Collectibles.Count + 1, Code = code, MaxStackSize = maxStackSize, Attributes = new JsonObject(attributesJson == null ? null : JToken.Parse(attributesJson)) };
            Collectibles[item.Code] = item;
            return item;
        }

        public Block SetBlock(BlockPos pos, string code, params Cuboidf[] collisionBoxes)
        {
            return Blocks[pos] = new Block { Id = Collectibles.Count + 1, Code = code, CollisionBoxes = collisionBoxes };
        }

        public T PlaceBlockEntity<T>(BlockPos pos, T blockEntity) where T : BlockEntity
        {
            blockEntity.Pos = pos;
            blockEntity.Initialize(Server);
            BlockEntities[pos] = blockEntity;
            return blockEntity;
        }

        /// <summary>An entity type from its JSON asset; the mods' patches apply to it when the game starts.</summary>
        public void AddEntityType(string assetPath, string json)
        {
            var properties = new EntityProperties { Json = JObject.Parse(json) };
            properties.Code = properties.Json["code"].Value<string>();
            EntityTypes[assetPath] = properties;
        }

        /// <summary>Applies the mods' patches, then runs each side's ModSystems in the game's order.</summary>
        public void Start()
        {
            foreach (JObject patch in patches)
            {
                ApplyPatch(patch);
            }
            StartSide(Server, system => system.StartServerSide(Server));
            StartSide(Client, system => system.StartClientSide(Client));
            Client.Events.TriggerBlockTexturesLoaded();
        }

        private void ApplyPatch(JObject patch)
        {
            // Only "add" patches on entity types registered through AddEntityType are applied in
            // this stub; the game's JSON patching also has ops such as remove, replace and
            // addmerge, and it patches any asset.
            if (patch.Value<string>("op") != "add")
            {
                return;
            }
            var file = new AssetLocation(patch.Value<string>("file"));
            string pattern = "^" + Regex.Escape(file.Path).Replace("\\*", ".*") + "$";
            foreach (var type in EntityTypes.Where(type => type.Key.Domain == file.Domain && Regex.IsMatch(type.Key.Path, pattern)))
            {
                string[] path = patch.Value<string>("path").Split('/').Skip(1).ToArray();
                JToken target = type.Value.Json;
                foreach (string part in path[..^1])
                {
                    target = target is JArray array ? array[int.Parse(part)] : target[part] ??= new JObject();
                }
                JToken value = patch["value"].DeepClone();
                if (target is JArray list && path[^1] == "-")
                {
                    list.Add(value);
                }
                else
                {
                    target[path[^1]] = value;
                }
            }
        }

        private void StartSide(CoreApi api, Action<ModSystem> startSide)
        {
            api.Loader.Mods.AddRange(Mods);
            var systems = new List<ModSystem> { new RecipeRegistrySystem { BarrelRecipes = BarrelRecipes, SmithingRecipes = SmithingRecipes } };
            foreach (Mod mod in Mods)
            {
                mod.Logger = new Logger($"[{api.Side}] [{mod.Info.ModID}]", LogLines);
                foreach (Type type in mod.Assemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => !type.IsAbstract && typeof(ModSystem).IsAssignableFrom(type)))
                {
                    var system = (ModSystem)Activator.CreateInstance(type);
                    system.Mod = mod;
                    systems.Add(system);
                }
            }
            api.Loader.Systems.AddRange(systems.Where(system => system.ShouldLoad(api)).OrderBy(system => system.ExecuteOrder()));
            api.Loader.Systems.ForEach(system => system.StartPre(api));
            api.Loader.Systems.ForEach(system => system.Start(api));
            api.Loader.Systems.ForEach(startSide);
            api.Loader.Systems.ForEach(system => system.AssetsFinalize(api));
        }

        /// <summary>A player joins: its entity on both sides, its own hotbar and backpack inventories opened, then PlayerJoin.</summary>
        public Player JoinPlayer(string name, params string[] privileges)
        {
            var player = new Player(name, privileges);
            player.Entity = (EntityPlayer)Spawn(new EntityPlayer { Player = player }, new EntityPlayer { Player = player }, null, 0, 0, 0);
            player.Inventory.Hotbar = new InventoryGeneric(10, "hotbar", name, Server);
            player.Inventory.Backpack = new InventoryPlayerBackpacks("backpack", name, Server);
            player.Inventory.Hotbar.Open(player);
            player.Inventory.Backpack.Open(player);
            Players.Add(player);
            Player ??= player;
            Server.Events.TriggerPlayerJoin(player);
            return player;
        }

        /// <summary>Spawns an entity of a known type: a server copy and a client copy, each with its side's behaviours.</summary>
        public EntityAgent SpawnEntity(AssetLocation code, double x, double y, double z)
        {
            EntityProperties properties = EntityTypes.Values.First(type => type.Code == code);
            return (EntityAgent)Spawn(new EntityAgent(), new EntityAgent(), properties, x, y, z);
        }

        private Entity Spawn(Entity server, Entity client, EntityProperties properties, double x, double y, double z)
        {
            long id = NextEntityId++;
            (server.Pos.X, server.Pos.Y, server.Pos.Z) = (x, y, z);
            // In this stub the client copy shares the server copy's EntityPos object, so it sees
            // every move at once; in the game the client entity keeps its own position, updated
            // from the server.
            client.Pos = server.Pos;
            server.ClientCopy = client;
            server.WatchedAttributes.ClientCopy = client.WatchedAttributes;
            foreach (var (entity, api, side) in new[] { (server, (CoreApi)Server, "server"), (client, (CoreApi)Client, "client") })
            {
                (entity.EntityId, entity.Api, entity.Properties) = (id, api, properties);
                api.GameWorld.LoadedEntities[id] = entity;
                var behaviors = properties?.Json[side]?["behaviors"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
                foreach (JObject json in behaviors)
                {
                    string code = json.Value<string>("code");
                    if (code == "health")
                    {
                        // A "health" entry becomes only a tree of currenthealth and maxhealth
                        // here, with no behaviour object, unlike the game, which adds an
                        // EntityBehaviorHealth that also handles damage and healing.
                        var health = new TreeAttribute();
                        health.SetFloat("currenthealth", json.Value<float>("maxhealth"));
                        health.SetFloat("maxhealth", json.Value<float>("maxhealth"));
                        entity.WatchedAttributes["health"] = health;
                    }
                    else if (EntityBehaviorClasses.TryGetValue(code, out Type type))
                    {
                        // Only codes with a class in EntityBehaviorClasses (harvestable and
                        // deaddecay unless more are added) get a behaviour in this stub; any other
                        // code is skipped, whereas the game builds a behaviour for each code it or
                        // its mods register.
                        var behavior = (EntityBehavior)Activator.CreateInstance(type, entity);
                        entity.SidedBehaviors.Add(behavior);
                        behavior.Initialize(properties, new JsonObject(json));
                    }
                }
            }
            return server;
        }

        /// <summary>The player interacts with an entity: first its client copy, then (as the packet arrives) its server copy.</summary>
        public void Interact(Player player, Entity entity)
        {
            entity.ClientCopy?.OnInteract((EntityAgent)player.Entity.ClientCopy, player.Inventory.ActiveHotbarSlot);
            entity.OnInteract(player.Entity, player.Inventory.ActiveHotbarSlot);
        }

        /// <summary>A mouse button pressed on the client while the given slot is hovered.</summary>
        public void MouseDown(EnumMouseButton button, ItemSlot hoveredSlot)
        {
            Player.Inventory.CurrentHoveredSlot = hoveredSlot;
            Client.Events.TriggerMouseDown(new MouseEvent { Button = button });
        }

        /// <summary>Shift-click as the game does it: the whole stack into the first slot that takes it, of the last opened inventory first.</summary>
        public int ShiftClick(Player player, ItemSlot sourceSlot)
        {
            var op = new ItemStackMoveOperation(Server.World, EnumMouseButton.Left, EnumModifierKey.SHIFT, EnumMergePriority.AutoMerge, sourceSlot.StackSize);
            ItemSlot target = player.Inventory.OpenedInventories.Reverse().Where(inventory => inventory != sourceSlot.Inventory)
                .SelectMany(inventory => inventory).FirstOrDefault(slot => slot.CanTakeFrom(sourceSlot));
            return target == null ? 0 : sourceSlot.TryPutInto(target, ref op);
        }

        public void Tick()
        {
            Server.Events.Tick();
            Client.Events.Tick();
        }

        /// <summary>Runs the game loop in real time for the given milliseconds.</summary>
        public void RunFor(int milliseconds)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            do
            {
                Tick();
                Thread.Sleep(5);
            }
            while (DateTime.UtcNow < until);
        }

        /// <summary>Shutdown: each ModSystem's Dispose on both sides, then a last tick for what they queued.</summary>
        public void Dispose()
        {
            foreach (CoreApi api in new CoreApi[] { Server, Client })
            {
                api.Loader.Systems.ForEach(system => system.Dispose());
                api.Loader.Systems.Clear();
            }
            Tick();
        }
    }

    public class PlayerWorldData : IWorldPlayerData
    {
        public float PickingRange { get; } = 4.5f;
    }

    public class PlayerInventoryManager : IPlayerInventoryManager
    {
        private readonly Player player;
        private readonly Dictionary<string, InventoryBase> opened = new();
        public InventoryGeneric Hotbar;
        public InventoryPlayerBackpacks Backpack;
        public int ActiveSlotNumber;

        public PlayerInventoryManager(Player player)
        {
            this.player = player;
        }

        public ItemSlot ActiveHotbarSlot => Hotbar[ActiveSlotNumber];
        public ItemSlot CurrentHoveredSlot { get; set; }
        public IEnumerable<InventoryBase> OpenedInventories => opened.Values;

        public InventoryBase GetInventory(string inventoryId)
        {
            return new[] { Hotbar, (InventoryBase)Backpack }.FirstOrDefault(inventory => inventory.InventoryID == inventoryId) ?? opened.GetValueOrDefault(inventoryId);
        }

        public void OpenInventory(InventoryBase inventory)
        {
            opened[inventory.InventoryID] = inventory;
            inventory.Open(player);
        }
    }

    public class Player : IServerPlayer, IClientPlayer
    {
        public readonly HashSet<string> Privileges;
        public readonly List<string> ChatLines = new();
        public readonly PlayerInventoryManager Inventory;

        public Player(string name, string[] privileges)
        {
            PlayerName = PlayerUID = name;
            Privileges = new HashSet<string>(privileges);
            Inventory = new PlayerInventoryManager(this);
        }

        public string PlayerUID { get; }
        public string PlayerName { get; }
        public EntityPlayer Entity { get; internal set; }
        public IWorldPlayerData WorldData { get; } = new PlayerWorldData();
        public IPlayerInventoryManager InventoryManager => Inventory;

        public bool HasPrivilege(string privilegeCode) => Privileges.Contains(privilegeCode);

        public void SendLocalisedMessage(int groupId, string message, params object[] args)
        {
            // The groupId is ignored in this stub: the line is translated with the host's Lang
            // table, kept in ChatLines and printed, whereas the game sends the message to that
            // player's client in the given chat group.
            string line = Lang.Get(message, args);
            ChatLines.Add(line);
            Console.WriteLine($"[Chat {PlayerName}] {line}");
        }
    }
}
