// Stand-in for the game's engine classes (Vintagestory.Common): the player's backpack inventory.
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.Common
{
    /// <summary>The player's bags: the first slots hold the bags, the next ones show each bag's contents.</summary>
    public class InventoryPlayerBackpacks : InventoryBase
    {
        public BagInventory bagInv;
        private readonly ItemSlot[] bagSlots;
        private List<ItemSlotBagContent> contentSlots;

        public InventoryPlayerBackpacks(string className, string playerUID, ICoreAPI api) : base(className, playerUID, api)
        {
            bagSlots = new ItemSlot[] { new ItemSlotBackpack(this), new ItemSlotBackpack(this), new ItemSlotBackpack(this), new ItemSlotBackpack(this) };
            bagInv = new BagInventory(bagSlots);
            contentSlots = bagInv.ReloadBagInventory(this);
        }

        public override int Count => bagSlots.Length + contentSlots.Count;

        public override ItemSlot this[int slotId]
        {
            get => slotId < 0 || slotId >= Count ? null : slotId < bagSlots.Length ? bagSlots[slotId] : contentSlots[slotId - bagSlots.Length];
            set => throw new System.NotSupportedException();
        }

        /// <summary>A changed bag slot changes the content slots shown after the bags.</summary>
        public override void MarkSlotDirty(int slotId)
        {
            if (slotId >= 0 && slotId < bagSlots.Length)
            {
                contentSlots = bagInv.ReloadBagInventory(this);
            }
            base.MarkSlotDirty(slotId);
        }
    }
}
