/*
 * Tests the middle-click sort of VintageTweaks. A middle mouse-down on a slot sorts the inventory
 * that slot belongs to, merging equal stacks and ordering them, when the player has that inventory
 * open and within reach. Inventories are compared through their joined string form, with Flax and
 * Stick as stack suffixes. The tests cover chests, a container with a restricted slot, backpack
 * bag contents, the hotbar with its held slot, and a rollback when writing a slot throws.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace Tests
{
    public class VintageTweaksTests : GameTest
    {
        /// <summary>
        /// The text after the count in a stack's string form, so 50 followed by Flax reads as 50
        /// flax fibres.
        /// </summary>
        private const string Flax = "x game:flaxfibers";
        private const string Stick = "x game:stick";
        private readonly Item flax;
        private readonly Item stick;
        private readonly Player player;

        public VintageTweaksTests()
        {
            // Both items stack to 64, the size at which the sort splits 70 flax into 64 and 6.
            flax = Game.AddItem("game:flaxfibers", 64);
            stick = Game.AddItem("game:stick", 64);
            Game.Start();
            player = Game.JoinPlayer("player");
        }

        [Fact]
        public void MiddleClickSortsTheOpenedChest()
        {
            InventoryBase chest = PlaceOpened(new BlockPos(1, 0, 0), new BlockEntityGenericTypedContainer(8));
            // 20 + 30 flax merge to 50 and 5 + 12 sticks to 17, with flax first and both at the
            // start.
            Fill(chest, (1, flax, 20), (3, stick, 5), (4, flax, 30), (6, stick, 12));

            Game.MouseDown(EnumMouseButton.Middle, chest[3]);

            Assert.Equal($"50{Flax}, 17{Stick}, empty, empty, empty, empty, empty, empty", string.Join(", ", chest));
        }

        [Theory]
        [InlineData(EnumMouseButton.Middle, false, 1, 0)]
        [InlineData(EnumMouseButton.Middle, true, 8, 0)]
        [InlineData(EnumMouseButton.Middle, true, 1, 1)]
        [InlineData(EnumMouseButton.Right, true, 1, 0)]
        public void ChestNotOpenedOrOutOfReachOrOtherClickIsLeftAsItWas(EnumMouseButton button, bool opened, int x, int dimension)
        {
            InventoryBase chest = Game.PlaceBlockEntity(new BlockPos(x, 0, 0, dimension), new BlockEntityGenericTypedContainer(4)).Inventory;
            Fill(chest, (1, stick, 5), (3, flax, 20));
            if (opened)
            {
                player.Inventory.OpenInventory(chest);
            }

            Game.MouseDown(button, chest[3]);

            Assert.Equal($"empty, 5{Stick}, empty, 20{Flax}", string.Join(", ", chest));
        }

        [Fact]
        public void SortPutsStacksFittingFewestSlotsFirstThenByIdThenLargerFirst()
        {
            InventoryBase chest = PlaceOpened(new BlockPos(1, 0, 0), new BlockEntityGenericTypedContainer(4));
            InventoryBase table = PlaceOpened(new BlockPos(0, 0, 1), new StickOnlyInFirstSlotContainer());
            Fill(chest, (0, stick, 3), (1, flax, 20), (2, stick, 5), (3, flax, 50));
            // The attribute makes this stick stack differ from the one at slot 0, so the two are
            // not merged.
            chest[2].Itemstack.Attributes.SetBool("marked", true);
            // In the table, sticks fit only slot 0, fewer slots than flax fits, so sticks sort
            // ahead of flax there.
            Fill(table, (1, flax, 10), (3, stick, 5));

            Game.MouseDown(EnumMouseButton.Middle, chest[0]);
            Game.MouseDown(EnumMouseButton.Middle, table[1]);

            // The 70 flax are split into 64 and 6, followed by the two unmergeable stick stacks,
            // larger first.
            Assert.Equal($"64{Flax}, 6{Flax}, 5{Stick}, 3{Stick}", string.Join(", ", chest));
            Assert.Equal($"5{Stick}, 10{Flax}, empty, empty", string.Join(", ", table));
        }

        [Fact]
        public void MiddleClickInABagSortsTheBagContentsAndSavesThemIntoTheBags()
        {
            // Each bag adds two content slots after the backpack's four bag slots, so slots 4 to 7
            // belong to the bags.
            var bag = Game.AddItem("game:bag", 1, "{\"backpack\":{\"quantitySlots\":2}}");
            var backpack = player.Inventory.Backpack;
            for (int bagIndex = 0; bagIndex < 2; bagIndex++)
            {
                backpack[bagIndex].Itemstack = new ItemStack(bag);
                backpack.MarkSlotDirty(bagIndex);
            }
            Fill(backpack, (5, stick, 4), (7, flax, 9));
            // The content slots are written into their bags before the sort, so it starts from
            // saved contents.
            backpack.bagInv.SaveSlotIntoBag((ItemSlotBagContent)backpack[5]);
            backpack.bagInv.SaveSlotIntoBag((ItemSlotBagContent)backpack[7]);

            Game.MouseDown(EnumMouseButton.Middle, backpack[7]);
            // The assertion follows a dirty mark on bag slot 0, so it checks the layout the
            // backpack holds after that slot update.
            backpack.MarkSlotDirty(0);

            Assert.Equal($"1x game:bag, 1x game:bag, empty, empty, 9{Flax}, 4{Stick}, empty, empty", string.Join(", ", backpack));
        }

        [Fact]
        public void HotbarSlotInHandStaysPut()
        {
            var hotbar = player.Inventory.Hotbar;
            // Slot 0 is the held slot. Its 5 sticks keep their place and do not absorb the 3
            // sticks at slot 4.
            player.Inventory.ActiveSlotNumber = 0;
            Fill(hotbar, (0, stick, 5), (2, flax, 10), (4, stick, 3), (5, flax, 7));

            Game.MouseDown(EnumMouseButton.Middle, hotbar[4]);

            Assert.Equal($"5{Stick}, 17{Flax}, 3{Stick}, empty, empty, empty, empty, empty, empty, empty", string.Join(", ", hotbar));
        }

        [Fact]
        public void FailedWriteRollsTheSortBack()
        {
            InventoryBase chest = PlaceOpened(new BlockPos(1, 0, 0), new BlockEntityGenericTypedContainer(3));
            Fill(chest, (1, stick, 5), (2, flax, 20));
            // Every slot write throws, which drives the sort into its failure path.
            chest.SlotModified += slotId => throw new InvalidOperationException("slot write failed");

            Game.MouseDown(EnumMouseButton.Middle, chest[1]);

            // The chest is back in its pre-sort order, and the failure is logged.
            Assert.Equal($"empty, 5{Stick}, 20{Flax}", string.Join(", ", chest));
            Assert.Contains(Game.LogLines, line => line.Contains("[VintageTweaks] Failed to sort inventory"));
        }

        private InventoryBase PlaceOpened(BlockPos pos, BlockEntityContainer container)
        {
            InventoryBase inventory = Game.PlaceBlockEntity(pos, container).Inventory;
            player.Inventory.OpenInventory(inventory);
            return inventory;
        }

        private static void Fill(InventoryBase inventory, params (int SlotId, Item Item, int Count)[] stacks)
        {
            foreach (var (slotId, item, count) in stacks)
            {
                inventory[slotId].Itemstack = new ItemStack(item, count);
            }
        }

        /// <summary>A container whose first slot alone holds sticks.</summary>
        private sealed class StickOnlyInFirstSlotContainer : BlockEntityContainer
        {
            /// <summary>
            /// Slot 0 alone accepts sticks.
            /// </summary>
            public StickOnlyInFirstSlotContainer() : base(4, "table", (slotId, inventory) => new StickSlot(inventory, slotId == 0))
            {
            }
        }

        private sealed class StickSlot : ItemSlot
        {
            private readonly bool holdsSticks;

            public StickSlot(InventoryBase inventory, bool holdsSticks) : base(inventory)
            {
                this.holdsSticks = holdsSticks;
            }

            /// <summary>
            /// Sticks are refused in every slot but the first, while all other items follow the
            /// base rule.
            /// </summary>
            public override bool CanHold(ItemSlot sourceSlot)
            {
                return base.CanHold(sourceSlot) && (holdsSticks || sourceSlot.Itemstack.Collectible.Code.Path != "stick");
            }
        }
    }
}
