/*
 * Registers a small raw hide, a lime water portion and a barrel recipe of one hide-raw-* to two
 * portions. It then places a barrel holding 10 portions in slot 1 and shift-clicks 8 hides from
 * the player's active hotbar slot into it. It prints both slots, then empties the hand so later
 * jobs start with it free.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;

namespace Host
{
    /// <summary>SmartBarrelShiftClick: 8 raw hides shift-clicked into a barrel of 10 lime water, 1 hide per 2 portions.</summary>
    public static class BarrelJob
    {
        public static void Setup(StandInGame game)
        {
            game.AddItem("game:hide-raw-small");
            game.AddItem("game:limewaterportion", 1000);
            game.BarrelRecipes.Add(new BarrelRecipe
            {
                Ingredients = new[]
                {
                    new BarrelRecipeIngredient { Code = "game:hide-raw-*", Quantity = 1 },
                    new BarrelRecipeIngredient { Code = "game:limewaterportion", Quantity = 2 }
                }
            });
        }

        public static void Run(StandInGame game, Player player)
        {
            var barrel = game.PlaceBlockEntity(new BlockPos(0, 0, 1), new BlockEntityBarrel());
            barrel.Inventory[1].Itemstack = new ItemStack(game.Collectibles["game:limewaterportion"], 10);
            // ShiftClick only looks for a target among inventories opened through OpenInventory,
            // so without this the hides would stay in the hand.
            player.Inventory.OpenInventory(barrel.Inventory);
            ItemSlot hand = player.Inventory.ActiveHotbarSlot;
            hand.Itemstack = new ItemStack(game.Collectibles["game:hide-raw-small"], 8);
            game.ShiftClick(player, hand);
            Console.WriteLine($"Barrel: input slot holds {barrel.Inventory[0]}, the player's slot keeps {hand}");
            hand.Itemstack = null;
        }
    }
}
