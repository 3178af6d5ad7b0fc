// Stand-in for the game's survival content (Vintagestory.GameContent): corpses, barrels, chests and recipes.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    /// <summary>A corpse's harvestable contents: harvesting fills the inventory with the drops its entity type lists.</summary>
    public class EntityBehaviorHarvestable : EntityBehavior
    {
        private InventoryGeneric inv;
        private JsonObject[] drops = Array.Empty<JsonObject>();

        public EntityBehaviorHarvestable(Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => "harvestable";

        public bool IsHarvested => entity.WatchedAttributes.GetBool("harvested");

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            drops = attributes["drops"].AsArray();
            inv = new InventoryGeneric(Math.Max(1, drops.Length), "harvestableContents", entity.EntityId.ToString(), entity.Api);
        }

        public void SetHarvested(IPlayer byPlayer)
        {
            if (IsHarvested)
            {
                return;
            }
            for (int index = 0; index < drops.Length; index++)
            {
                CollectibleObject item = entity.World.GetItem(drops[index]["code"].AsString());
                // Each drop gets the fixed quantity from its JSON, or 1 when none is given. The
                // game's harvestable behavior rolls each drop's quantity and scales it by a drop
                // multiplier.
                inv[index].Itemstack = new ItemStack(item, drops[index]["quantity"].AsInt(1));
            }
            entity.WatchedAttributes.SetBool("harvested", true);
            entity.WatchedAttributes.MarkPathDirty("harvested");
        }

        /// <summary>The game opens the harvested corpse's inventory to the player.</summary>
        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, ref EnumHandling handled)
        {
            if (!entity.Alive && IsHarvested && byEntity is EntityPlayer player)
            {
                inv.Open(player.Player);
            }
        }
    }

    public class EntityBehaviorDeadDecay : EntityBehavior
    {
        public EntityBehaviorDeadDecay(Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => "deaddecay";

        public void DecayNow() => entity.World.DespawnEntity(entity, new EntityDespawnData { Reason = EnumDespawnReason.Expire });
    }

    public class BlockEntityContainer : BlockEntity
    {
        private readonly int quantitySlots;
        private readonly string className;
        private readonly Func<int, InventoryGeneric, ItemSlot> onNewSlot;

        protected BlockEntityContainer(int quantitySlots, string className, Func<int, InventoryGeneric, ItemSlot> onNewSlot = null)
        {
            (this.quantitySlots, this.className, this.onNewSlot) = (quantitySlots, className, onNewSlot);
        }

        public InventoryBase Inventory { get; private set; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory = new InventoryGeneric(quantitySlots, className, Pos.ToString(), api, onNewSlot) { Pos = Pos };
        }
    }

    public class BlockEntityGenericTypedContainer : BlockEntityContainer
    {
        public BlockEntityGenericTypedContainer(int quantitySlots) : base(quantitySlots, "chest")
        {
        }
    }

    public class ItemSlotBarrelInput : ItemSlot
    {
        public ItemSlotBarrelInput(InventoryBase inventory) : base(inventory)
        {
        }
    }

    /// <summary>A barrel: slot 0 takes the solid input, slot 1 holds the liquid.</summary>
    public class BlockEntityBarrel : BlockEntityContainer
    {
        public bool Sealed;

        /// <summary>
        /// Slot 1 is a plain ItemSlot here, so it takes any stack. The game's barrel uses a
        /// liquid-only slot there.
        /// </summary>
        public BlockEntityBarrel() : base(2, "barrel", (slotId, inventory) => slotId == 0 ? new ItemSlotBarrelInput(inventory) : new ItemSlot(inventory))
        {
        }
    }

    public class BarrelRecipeIngredient : CraftingRecipeIngredient
    {
        public int? ConsumeQuantity;
    }

    public class BarrelRecipe
    {
        public BarrelRecipeIngredient[] Ingredients;
    }

    public class JsonItemStack
    {
        public ItemStack ResolvedItemstack;
    }

    public class SmithingRecipe
    {
        public JsonItemStack Output;
        public CraftingRecipeIngredient[] Ingredients;
    }

    /// <summary>The game's recipes, always loaded: the host's world fills them.</summary>
    public class RecipeRegistrySystem : ModSystem
    {
        public List<BarrelRecipe> BarrelRecipes = new();
        public List<SmithingRecipe> SmithingRecipes = new();
    }
}
