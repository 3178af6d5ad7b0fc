// Stand-in for the Vintage Story API: the world, its blocks, items, recipes, players and particles.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class AssetLocation : IEquatable<AssetLocation>
    {
        public string Domain;
        public string Path;

        public AssetLocation(string domainAndPath)
        {
            int colon = domainAndPath.IndexOf(':');
            Domain = colon < 0 ? "game" : domainAndPath[..colon];
            Path = colon < 0 ? domainAndPath : domainAndPath[(colon + 1)..];
        }

        public bool Equals(AssetLocation other) => other is not null && Domain == other.Domain && Path == other.Path;

        public override bool Equals(object obj) => Equals(obj as AssetLocation);

        public override int GetHashCode() => HashCode.Combine(Domain, Path);

        public override string ToString() => Domain + ":" + Path;

        public static bool operator ==(AssetLocation left, string right) => left is null ? right is null : right is not null && left.Equals(new AssetLocation(right));

        public static bool operator !=(AssetLocation left, string right) => !(left == right);

        public static implicit operator AssetLocation(string domainAndPath) => domainAndPath == null ? null : new AssetLocation(domainAndPath);

        public static implicit operator string(AssetLocation location) => location?.ToString();
    }

    public interface IWorldAccessor
    {
        EnumAppSide Side { get; }
        ICoreAPI Api { get; }
        IBlockAccessor BlockAccessor { get; }
        List<GridRecipe> GridRecipes { get; }
        List<CollectibleObject> Collectibles { get; }
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        void SpawnParticles(SimpleParticleProperties particlePropertiesProvider);
        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position);
        void DespawnEntity(Entity entity, EntityDespawnData despawnData);
        Item GetItem(AssetLocation itemCode);
    }

    public enum EnumGetClimateMode
    {
        NowValues
    }

    public class ClimateCondition
    {
        public float Rainfall;
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos position);
        ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode);
    }

    public enum EnumMergePriority
    {
        AutoMerge
    }

    public class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public int MaxStackSize = 64;
        public JsonObject Attributes = new JsonObject(null);
        public CollectibleBehavior[] CollectibleBehaviors = Array.Empty<CollectibleBehavior>();

        public virtual int GetMergableQuantity(ItemStack sinkStack, ItemStack sourceStack, EnumMergePriority priority)
        {
            // This stub passes no attributes to ignore when comparing the two stacks and does not
            // require the sink to be below MaxStackSize. The game's CollectibleObject passes its
            // global list of ignored stack attributes and makes that check.
            return sinkStack.Equals(null, sourceStack) ? Math.Min(MaxStackSize - sinkStack.StackSize, sourceStack.StackSize) : 0;
        }
    }

    public class Item : CollectibleObject
    {
    }

    public class Block : CollectibleObject
    {
        public Cuboidf[] CollisionBoxes;

        public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
    }

    public class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;

        /// <summary>
        /// This stub only stores the api. The game's BlockEntity also initializes its block entity
        /// behaviors here.
        /// </summary>
        public virtual void Initialize(ICoreAPI api) => Api = api;
    }

    public class BlockSelection
    {
        public BlockPos Position;
    }

    public class EntitySelection
    {
    }

    public abstract class CollectibleBehavior
    {
        public CollectibleObject collObj;

        protected CollectibleBehavior(CollectibleObject collObj)
        {
            this.collObj = collObj;
        }

        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) => true;

        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
        {
        }
    }

    public interface IRecipeIngredient
    {
        ItemStack ResolvedItemStack { get; }
        bool IsWildCard { get; }
        bool SatisfiesAsIngredient(ItemStack inputStack, bool checkStacksize = true);
    }

    public class CraftingRecipeIngredient : IRecipeIngredient
    {
        public AssetLocation Code;
        public int Quantity = 1;

        public ItemStack ResolvedItemStack { get; set; }

        /// <summary>A code with a * stands for every collectible it matches, and resolves to no single stack.</summary>
        public bool IsWildCard => Code?.Path.Contains('*') == true;

        /// <summary>Matches the ingredient's code (a * matches any part of the path), and the stack size when asked.</summary>
        public bool SatisfiesAsIngredient(ItemStack inputStack, bool checkStacksize = true)
        {
            AssetLocation code = inputStack?.Collectible.Code;
            // Every ingredient is matched here only by domain, code pattern and count. The game's
            // ingredient checks a non-wildcard ingredient against its resolved stack, attributes
            // included.
            return code != null && code.Domain == Code.Domain
                && Regex.IsMatch(code.Path, "^" + Regex.Escape(Code.Path).Replace("\\*", ".*") + "$")
                && (!checkStacksize || inputStack.StackSize >= Quantity);
        }
    }

    public class GridRecipe
    {
        public IRecipeIngredient[] RecipeIngredients;
    }

    public enum EnumDamageSource
    {
        Entity,
        Player,
        Bleed
    }

    public enum EnumDamageType
    {
        Injury
    }

    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public Entity SourceEntity;
        public Entity CauseEntity;
    }

    public class SimpleParticleProperties
    {
        public float MinQuantity, MaxQuantity, LifeLength, GravityEffect, MinSize, MaxSize;
        public int Color;
        public Vec3d MinPos, MaxPos;
        public Vec3f MinVelocity, MaxVelocity;
        public bool ShouldDieInLiquid;

        public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength = 1, float gravityEffect = 1, float minSize = 1, float maxSize = 1)
        {
            (MinQuantity, MaxQuantity, Color, MinPos, MaxPos, MinVelocity, MaxVelocity) = (minQuantity, maxQuantity, color, minPos, maxPos, minVelocity, maxVelocity);
            (LifeLength, GravityEffect, MinSize, MaxSize) = (lifeLength, gravityEffect, minSize, maxSize);
        }
    }

    public interface IWorldPlayerData
    {
        float PickingRange { get; }
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        ItemSlot CurrentHoveredSlot { get; }
        InventoryBase GetInventory(string inventoryId);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IWorldPlayerData WorldData { get; }
        IPlayerInventoryManager InventoryManager { get; }
    }
}
