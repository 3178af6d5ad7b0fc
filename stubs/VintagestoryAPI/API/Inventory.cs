// Stand-in for the Vintage Story API: item stacks, slots, inventories, bags and stack moves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    [Flags]
    public enum EnumItemStorageFlags
    {
        General = 1,
        Backpack = 2
    }

    [Flags]
    public enum EnumModifierKey
    {
        SHIFT = 2
    }

    public enum EnumMouseButton
    {
        Left,
        Middle,
        Right
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public int StackSize;
        public TreeAttribute Attributes = new();

        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            Collectible = collectible;
            StackSize = stacksize;
        }

        public JsonObject ItemAttributes => Collectible.Attributes;

        public ItemStack Clone() => new ItemStack(Collectible, StackSize) { Attributes = Attributes.Clone() };

        /// <summary>
        /// The ignoreAttributeSubTrees argument is ignored in this stub, so every attribute counts,
        /// unlike the game's ItemStack.Equals, which leaves the named subtrees out of the
        /// comparison.
        /// </summary>
        public bool Equals(IWorldAccessor worldForResolve, ItemStack sourceStack, params string[] ignoreAttributeSubTrees)
        {
            return sourceStack != null && Collectible == sourceStack.Collectible && Attributes.Equals(worldForResolve, sourceStack.Attributes);
        }

        public override string ToString() => $"{StackSize}x {Collectible.Code}";
    }

    public class ItemStackMoveOperation
    {
        public IWorldAccessor World;
        public EnumModifierKey Modifiers;
        public EnumMergePriority CurrentPriority;
        public int RequestedQuantity;
        public int MovableQuantity;
        public int MovedQuantity;

        /// <summary>
        /// The mouseButton argument is dropped in this stub, whereas the game's
        /// ItemStackMoveOperation keeps it in its MouseButton field.
        /// </summary>
        public ItemStackMoveOperation(IWorldAccessor world, EnumMouseButton mouseButton, EnumModifierKey modifiers, EnumMergePriority currentPriority, int requestedQuantity = 0)
        {
            (World, Modifiers, CurrentPriority, RequestedQuantity) = (world, modifiers, currentPriority, requestedQuantity);
        }

        public bool ShiftDown => (Modifiers & EnumModifierKey.SHIFT) != 0;
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;
        protected InventoryBase inventory;

        public ItemSlot(InventoryBase inventory)
        {
            this.inventory = inventory;
        }

        public InventoryBase Inventory => inventory;

        public virtual bool Empty => Itemstack == null;

        public int StackSize => Itemstack?.StackSize ?? 0;

        public virtual EnumItemStorageFlags StorageType { get; set; } = EnumItemStorageFlags.General;

        public virtual int MaxSlotStackSize { get; set; } = 999999;

        public virtual bool CanTake() => true;

        public virtual bool CanHold(ItemSlot sourceSlot) => sourceSlot?.Itemstack != null;

        public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        {
            return CanHold(sourceSlot)
                && (Empty || Itemstack.Collectible.GetMergableQuantity(Itemstack, sourceSlot.Itemstack, priority) > 0)
                && GetRemainingSlotSpace(sourceSlot.Itemstack) > 0;
        }

        public virtual int GetRemainingSlotSpace(ItemStack forItemstack)
        {
            return Math.Max(0, Math.Min(MaxSlotStackSize, forItemstack.Collectible.MaxStackSize) - StackSize);
        }

        /// <summary>Moves up to the requested (and, when set, movable) quantity into the sink slot.</summary>
        public virtual int TryPutInto(ItemSlot sinkSlot, ref ItemStackMoveOperation op)
        {
            if (Empty || !CanTake() || !sinkSlot.CanTakeFrom(this, op.CurrentPriority))
            {
                return 0;
            }

            int quantity = Math.Min(Math.Min(StackSize, op.RequestedQuantity), sinkSlot.GetRemainingSlotSpace(Itemstack));
            if (op.MovableQuantity > 0)
            {
                quantity = Math.Min(quantity, op.MovableQuantity);
            }
            if (quantity <= 0)
            {
                return 0;
            }

            if (sinkSlot.Empty)
            {
                sinkSlot.Itemstack = Itemstack.Clone();
                sinkSlot.Itemstack.StackSize = 0;
            }
            sinkSlot.Itemstack.StackSize += quantity;
            Itemstack.StackSize -= quantity;
            if (Itemstack.StackSize <= 0)
            {
                Itemstack = null;
            }
            op.MovedQuantity = quantity;
            MarkDirty();
            sinkSlot.MarkDirty();
            return quantity;
        }

        public virtual void MarkDirty() => inventory?.MarkSlotDirty(inventory.GetSlotId(this));

        public override string ToString() => Itemstack?.ToString() ?? "empty";
    }

    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack = null, InventoryBase inv = null) : base(inv)
        {
            Itemstack = stack;
        }
    }

    public class ItemSlotBackpack : ItemSlot
    {
        public ItemSlotBackpack(InventoryBase inventory) : base(inventory)
        {
        }
    }

    public class ItemSlotBagContent : ItemSlot
    {
        public int BagIndex;
        public int SlotIndex;

        public ItemSlotBagContent(InventoryBase inventory, int bagIndex, int slotIndex, EnumItemStorageFlags storageType) : base(inventory)
        {
            BagIndex = bagIndex;
            SlotIndex = slotIndex;
            StorageType = storageType;
        }
    }

    /// <summary>The contents of bags: each bag item stores its slots in its attributes ("backpack" / "slots").</summary>
    public class BagInventory
    {
        private readonly ItemSlot[] bagSlots;

        public BagInventory(ItemSlot[] bagSlots)
        {
            this.bagSlots = bagSlots;
        }

        public List<ItemSlotBagContent> ReloadBagInventory(InventoryBase parentInventory)
        {
            var slots = new List<ItemSlotBagContent>();
            for (int bagIndex = 0; bagIndex < bagSlots.Length; bagIndex++)
            {
                ItemStack bag = bagSlots[bagIndex].Itemstack;
                int quantitySlots = bag?.ItemAttributes["backpack"]["quantitySlots"].AsInt() ?? 0;
                for (int slotIndex = 0; slotIndex < quantitySlots; slotIndex++)
                {
                    slots.Add(new ItemSlotBagContent(parentInventory, bagIndex, slotIndex, EnumItemStorageFlags.General)
                    {
                        Itemstack = (BagSlotsTree(bag)["slot-" + slotIndex] as ItemStack)?.Clone()
                    });
                }
            }
            return slots;
        }

        public void SaveSlotIntoBag(ItemSlotBagContent slot)
        {
            BagSlotsTree(bagSlots[slot.BagIndex].Itemstack)["slot-" + slot.SlotIndex] = slot.Itemstack?.Clone();
        }

        private static TreeAttribute BagSlotsTree(ItemStack bag)
        {
            var backpack = (TreeAttribute)(bag.Attributes["backpack"] ??= new TreeAttribute());
            return (TreeAttribute)(backpack["slots"] ??= new TreeAttribute());
        }
    }

    public abstract class InventoryBase : IEnumerable<ItemSlot>
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        private readonly string className;
        private readonly string instanceID;
        private readonly HashSet<string> openedByPlayerUIDs = new();

        protected InventoryBase(string className, string instanceID, ICoreAPI api)
        {
            (this.className, this.instanceID, Api) = (className, instanceID, api);
        }

        public event Action<int> SlotModified;

        public string InventoryID => className + "-" + instanceID;

        public abstract int Count { get; }

        public abstract ItemSlot this[int slotId] { get; set; }

        public bool Empty => this.All(slot => slot.Empty);

        public int GetSlotId(ItemSlot slot)
        {
            for (int slotId = 0; slotId < Count; slotId++)
            {
                if (this[slotId] == slot)
                {
                    return slotId;
                }
            }
            return -1;
        }

        public virtual void MarkSlotDirty(int slotId) => SlotModified?.Invoke(slotId);

        public bool HasOpened(IPlayer player) => openedByPlayerUIDs.Contains(player.PlayerUID);

        public void Open(IPlayer player) => openedByPlayerUIDs.Add(player.PlayerUID);

        /// <summary>Each stack becomes an item entity lying at the position; the slots are emptied.</summary>
        public virtual void DropAll(Vec3d pos)
        {
            foreach (ItemSlot slot in this.Where(slot => !slot.Empty))
            {
                Api.World.SpawnItemEntity(slot.Itemstack, pos);
                slot.Itemstack = null;
                slot.MarkDirty();
            }
        }

        public IEnumerator<ItemSlot> GetEnumerator()
        {
            for (int slotId = 0; slotId < Count; slotId++)
            {
                yield return this[slotId];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InventoryGeneric : InventoryBase
    {
        private readonly ItemSlot[] slots;

        public InventoryGeneric(int quantitySlots, string className, string instanceId, ICoreAPI api, Func<int, InventoryGeneric, ItemSlot> onNewSlot = null)
            : base(className, instanceId, api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int slotId = 0; slotId < quantitySlots; slotId++)
            {
                slots[slotId] = onNewSlot?.Invoke(slotId, this) ?? new ItemSlot(this);
            }
        }

        public override int Count => slots.Length;

        public override ItemSlot this[int slotId]
        {
            get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null;
            set => slots[slotId] = value;
        }
    }
}
