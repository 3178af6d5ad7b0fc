/*
 * Tests the smart barrel shift-click mod. A barrel at (1,0,0) holds 10 units of lime water and is
 * opened by the player. Shift-clicking a stack of 8 from the hand then moves only as many items as
 * the registered barrel recipes can still use with that liquid. Every other case falls through to
 * the game's own transfer, which moves the whole stack. The shared patch must also survive
 * disposing one side.
 */
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace Tests
{
    public class SmartBarrelTests : GameTest
    {
        private readonly Player player;
        private readonly BlockEntityBarrel barrel;

        public SmartBarrelTests()
        {
            Game.AddItem("game:hide-raw-small");
            Game.AddItem("game:flaxfibers");
            Game.AddItem("game:limewaterportion", 1000);
            Game.Start();
            player = Game.JoinPlayer("player");
            barrel = Game.PlaceBlockEntity(new BlockPos(1, 0, 0), new BlockEntityBarrel());
            barrel.Inventory[1].Itemstack = Stack("game:limewaterportion", 10);
            player.Inventory.OpenInventory(barrel.Inventory);
        }

        /// <summary>
        /// Registers a recipe of one item per limewaterPerItem units of lime water; the item code
        /// may use wildcards.
        /// </summary>
        private void AddRecipe(string item, int limewaterPerItem)
        {
            Game.BarrelRecipes.Add(new BarrelRecipe
            {
                Ingredients = new[]
                {
                    new BarrelRecipeIngredient { Code = item, Quantity = 1 },
                    new BarrelRecipeIngredient { Code = "game:limewaterportion", Quantity = limewaterPerItem }
                }
            });
        }

        private ItemSlot Hand(string code)
        {
            ItemSlot hand = player.Inventory.ActiveHotbarSlot;
            hand.Itemstack = Stack(code, 8);
            return hand;
        }

        [Theory]
        [InlineData(0, 5)]
        [InlineData(1, 4)]
        public void ShiftClickMovesOnlyWhatTheRecipeStillNeeds(int hidesInBarrel, int moved)
        {
            AddRecipe("game:hide-raw-*", 2);
            barrel.Inventory[0].Itemstack = hidesInBarrel > 0 ? Stack("game:hide-raw-small", hidesInBarrel) : null;
            ItemSlot hand = Hand("game:hide-raw-small");

            Game.ShiftClick(player, hand);

            Assert.Equal(hidesInBarrel + moved, barrel.Inventory[0].StackSize);
            Assert.Equal(8 - moved, hand.StackSize);
        }

        [Theory]
        [InlineData("game:hide-raw-small", 5)]
        [InlineData("game:flaxfibers", 8)]
        public void WithSeveralAmountsOnlyHidesAndPeltsTakeTheLargest(string item, int moved)
        {
            AddRecipe(item, 2);
            AddRecipe(item, 5);

            Game.ShiftClick(player, Hand(item));

            Assert.Equal(moved, barrel.Inventory[0].StackSize);
        }

        [Fact]
        public void BothSidesShareOnePatchThatStaysUntilTheLastSideIsDisposed()
        {
            AddRecipe("game:hide-raw-*", 2);
            ModSystem serverSide = Game.Server.Loader.Systems.Single(system => system.Mod?.Info.ModID == "smartbarrelshiftclick");
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemSlot), nameof(ItemSlot.TryPutInto))).Prefixes);

            // Disposing only the server instance must leave the shared prefix active for the
            // transfer.
            serverSide.Dispose();
            Game.Server.Loader.Systems.Remove(serverSide);
            Game.ShiftClick(player, Hand("game:hide-raw-small"));

            Assert.Equal(5, barrel.Inventory[0].StackSize);
        }

        [Theory]
        [InlineData("plain click")]
        [InlineData("sealed")]
        [InlineData("empty barrel")]
        [InlineData("no recipe fits")]
        public void OtherwiseTheGamesTransferRunsUnchanged(string situation)
        {
            // Rows: a plain click without Shift, a sealed barrel, a barrel without liquid and a
            // recipe for another item each move all 8.
            AddRecipe(situation == "no recipe fits" ? "game:flaxfibers" : "game:hide-raw-*", 2);
            barrel.Sealed = situation == "sealed";
            if (situation == "empty barrel")
            {
                barrel.Inventory[1].Itemstack = null;
            }
            ItemSlot hand = Hand("game:hide-raw-small");
            // The quantity 8 asks for the whole hand stack; the modifier is 0 only for the plain
            // click.
            var op = new ItemStackMoveOperation(Game.Server.World, EnumMouseButton.Left, situation == "plain click" ? 0 : EnumModifierKey.SHIFT, EnumMergePriority.AutoMerge, 8);

            hand.TryPutInto(barrel.Inventory[0], ref op);

            Assert.Equal(8, barrel.Inventory[0].StackSize);
        }
    }
}
