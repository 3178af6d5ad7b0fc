// VintageTweaks: a middle click on a slot of an opened chest sorts the chest.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;

namespace Host
{
    public static class SortJob
    {
        private static InventoryBase chest;

        public static void Setup(StandInGame game)
        {
            // Registered in this order, so flax fibers get the lower collectible id.
            Item flax = game.AddItem("game:flaxfibers", 64);
            Item stick = game.AddItem("game:stick", 64);
            chest = game.PlaceBlockEntity(new BlockPos(1, 0, 2), new BlockEntityGenericTypedContainer(8)).Inventory;
            chest[1].Itemstack = new ItemStack(flax, 20);
            chest[3].Itemstack = new ItemStack(stick, 5);
            chest[4].Itemstack = new ItemStack(flax, 30);
            chest[6].Itemstack = new ItemStack(stick, 12);
        }

        public static void Run(StandInGame game, Player player)
        {
            // The server ignores inventories the player has not opened.
            player.Inventory.OpenInventory(chest);
            Console.WriteLine($"Sort: chest before the middle click: {string.Join(", ", chest)}");
            // Both stacks fit 8 slots, so flax, with the lower id, goes first: the chest ends with
            // 50 flax in slot 0 and 17 sticks in slot 1.
            game.MouseDown(EnumMouseButton.Middle, chest[3]);
            Console.WriteLine($"Sort: chest after the middle click:  {string.Join(", ", chest)}");
        }
    }
}
