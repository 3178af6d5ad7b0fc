// Stand-in for the SmithingPlus mod (1.9.0-rc.1): the classes SmithingPlusBugFix patches by name — metal
// materials and their cache, the workable temperature, the recipe lookups and scraping bits out of a crucible.
using System;
using System.Collections.Generic;
using System.Linq;
using SmithingPlus.Common.Metal;
using SmithingPlus.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace SmithingPlus
{
    /// <summary>Keeps the api of the side that started last, for the item stack extensions.</summary>
    public class Core : ModSystem
    {
        public static ICoreAPI Api { get; private set; }

        public override void Start(ICoreAPI api) => Api = api;
    }
}

namespace SmithingPlus.Util
{
    public static class CacheHelper
    {
        /// <summary>The cached value, else the resolved one, which is cached only when it is not null.</summary>
        public static TValue GetOrAdd<TKey, TValue>(IDictionary<TKey, TValue> cache, TKey key, Func<TValue> valueFactory, Action<TKey, TValue> onAdd = null)
        {
            if (cache.TryGetValue(key, out TValue value))
            {
                return value;
            }
            value = valueFactory();
            if (value != null)
            {
                cache[key] = value;
                onAdd?.Invoke(key, value);
            }
            return value;
        }
    }

    public static class ItemStackExtensions
    {
        /// <summary>The workable temperature of the stack's metal; 0 without one.</summary>
        public static float GetWorkableTemperature(this ItemStack stack) => stack.GetOrCacheMetalMaterial(Core.Api)?.WorkableTemperature ?? 0;
    }

    public static class CollectibleExtensions
    {
        public static SmithingRecipe GetSmithingRecipe(this CollectibleObject collObj, ICoreAPI api)
        {
            return SmithingRecipes(api).FirstOrDefault(recipe => Equals(recipe.Output?.ResolvedItemstack?.Collectible?.Code, collObj.Code));
        }

        public static IEnumerable<SmithingRecipe> GetSmithingRecipesAsIngredient(this CollectibleObject collObj, ICoreAPI api)
        {
            return SmithingRecipes(api).Where(recipe => recipe.Ingredients.Any(ingredient => Equals(ingredient?.ResolvedItemStack?.Collectible?.Code, collObj.Code))).ToList();
        }

        public static IEnumerable<GridRecipe> GetGridRecipesAsIngredient(this CollectibleObject collObj, ICoreAPI api)
        {
            return api.World.GridRecipes.Where(recipe => recipe.RecipeIngredients.Any(ingredient => Equals(ingredient?.ResolvedItemStack?.Collectible?.Code, collObj.Code)
                || ingredient?.IsWildCard == true && ingredient.SatisfiesAsIngredient(new ItemStack(collObj), false))).ToList();
        }

        private static List<SmithingRecipe> SmithingRecipes(ICoreAPI api) => api.ModLoader.GetModSystem<RecipeRegistrySystem>().SmithingRecipes;
    }
}

namespace SmithingPlus.Common.Metal
{
    public class MetalMaterial
    {
        public string Code;
        public float MeltingPoint;

        public float WorkableTemperature => MeltingPoint / 2;
    }

    public static class MetalMaterialExtensions
    {
        private const string CacheKey = "smithingplus:metalMaterials";

        /// <summary>The metal of the "metal" attribute or of the code's last part, melting where its ingot does; null without such an ingot.</summary>
        public static MetalMaterial GetMetalMaterial(this CollectibleObject collObj, ICoreAPI api)
        {
            string metal = collObj.Attributes["metal"].AsString() ?? collObj.Code.Path[(collObj.Code.Path.LastIndexOf('-') + 1)..];
            JsonObject meltingPoint = api.World.GetItem(collObj.Code.Domain + ":ingot-" + metal)?.Attributes["meltingPoint"];
            return meltingPoint?.Exists == true ? new MetalMaterial { Code = metal, MeltingPoint = meltingPoint.AsFloat() } : null;
        }

        /// <summary>The collectible's metal through the api's material cache.</summary>
        public static MetalMaterial GetOrCacheMetalMaterial(this CollectibleObject collObj, ICoreAPI api)
        {
            if (!api.ObjectCache.TryGetValue(CacheKey, out object cache))
            {
                api.ObjectCache[CacheKey] = cache = new Dictionary<AssetLocation, MetalMaterial>();
            }
            return CacheHelper.GetOrAdd((IDictionary<AssetLocation, MetalMaterial>)cache, collObj.Code, () => collObj.GetMetalMaterial(api));
        }

        /// <summary>A work piece has the metal of the item it was made from ("madeFrom"), a smithed item that of
        /// its recipe's ingredient, any other stack its collectible's.</summary>
        public static MetalMaterial GetOrCacheMetalMaterial(this ItemStack stack, ICoreAPI api)
        {
            if (stack.Attributes["madeFrom"] is string madeFrom && api.World.GetItem(madeFrom) is { } source)
            {
                return source.GetMetalMaterial(api);
            }
            CollectibleObject ingredient = stack.Collectible.GetSmithingRecipe(api)?.Ingredients.FirstOrDefault()?.ResolvedItemStack?.Collectible;
            return ingredient != null ? ingredient.GetMetalMaterial(api) : stack.Collectible.GetOrCacheMetalMaterial(api);
        }
    }
}

namespace SmithingPlus.BitsRecovery
{
    /// <summary>A crucible with the metal bits left in it.</summary>
    public class BlockEntityCrucible : BlockEntity
    {
        public readonly List<ItemStack> Bits;

        public BlockEntityCrucible(params ItemStack[] bits)
        {
            Bits = bits.ToList();
        }
    }

    /// <summary>A chisel held for a second on a crucible in reach scrapes one bit out of it, dropped on top.</summary>
    public class CollectibleBehaviorScrapeCrucible : CollectibleBehavior
    {
        private const float ScrapeSeconds = 1;

        public CollectibleBehaviorScrapeCrucible(CollectibleObject collObj) : base(collObj)
        {
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
        {
            handling = EnumHandling.PreventSubsequent;
            return secondsUsed < ScrapeSeconds;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
        {
            handling = EnumHandling.PreventSubsequent;
            if (secondsUsed < ScrapeSeconds || byEntity is not EntityPlayer player || blockSel?.Position == null
                || !IsSelectingValidCrucible(player, blockSel) || !CanAccessBlock(player, blockSel))
            {
                return;
            }
            var crucible = (BlockEntityCrucible)player.World.BlockAccessor.GetBlockEntity(blockSel.Position);
            player.World.SpawnItemEntity(crucible.Bits[0], blockSel.Position.ToVec3d().Add(0.5, 1, 0.5));
            crucible.Bits.RemoveAt(0);
        }

        private static bool IsSelectingValidCrucible(EntityPlayer player, BlockSelection blockSel)
        {
            return player.World.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityCrucible { Bits.Count: > 0 };
        }

        private static bool CanAccessBlock(EntityPlayer player, BlockSelection blockSel)
        {
            Vec3d eyes = player.Pos.XYZ.AddCopy(player.LocalEyePos);
            return eyes.DistanceTo(blockSel.Position.ToVec3d().Add(0.5, 0.5, 0.5)) <= player.Player.WorldData.PickingRange;
        }
    }
}
