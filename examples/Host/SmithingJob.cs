// SmithingPlusBugFix: the hotfixes to SmithingPlus, asked through SmithingPlus's own classes.
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;

namespace Host
{
    /// <summary>
    /// Calls SmithingPlus's static helpers and one behaviour method by reflection, against a world
    /// of iron ingot, plate and bloom, a lead plate, a chisel and a granite block, and prints each
    /// answer.
    /// </summary>
    public static class SmithingJob
    {
        private static readonly BlockPos Rock = new BlockPos(0, 0, 2);

        public static void Setup(StandInGame game)
        {
            Item ingot = game.AddItem("game:ingot-iron", 64, "{\"meltingPoint\": 1482}");
            Item plate = game.AddItem("game:plate-iron");
            game.AddItem("game:ironbloom", 1, "{\"metal\": \"iron\", \"workableTemperature\": 900}");
            game.AddItem("game:plate-lead");
            game.AddItem("game:chisel-iron");
            // The one smithing recipe turns the iron ingot into the iron plate, which is what
            // GetSmithingRecipe is asked for below.
            game.SmithingRecipes.Add(new SmithingRecipe
            {
                Output = new JsonItemStack { ResolvedItemstack = new ItemStack(plate) },
                Ingredients = new[] { new CraftingRecipeIngredient { ResolvedItemStack = new ItemStack(ingot) } }
            });
            game.SetBlock(Rock, "game:rock-granite");
        }

        public static void Run(StandInGame game, Player player)
        {
            object Call(string type, string method, params object[] args)
            {
                // The overload is picked from each argument's runtime type, so no argument passed
                // to Call may be null.
                return AccessTools.Method(AccessTools.TypeByName("SmithingPlus." + type), method, args.Select(arg => arg.GetType()).ToArray()).Invoke(null, args);
            }

            CollectibleObject Get(string code) => game.Collectibles[code];

            Console.WriteLine($"Iron bloom workable temperature: {Call("Util.ItemStackExtensions", "GetWorkableTemperature", new ItemStack(Get("game:ironbloom")))}");
            var recipe = (SmithingRecipe)Call("Util.CollectibleExtensions", "GetSmithingRecipe", Get("game:plate-iron"), game.Server);
            Console.WriteLine($"Smithing recipe of game:plate-iron: {recipe.Ingredients[0].ResolvedItemStack} -> {recipe.Output.ResolvedItemstack}");
            object lead = Call("Common.Metal.MetalMaterialExtensions", "GetOrCacheMetalMaterial", Get("game:plate-lead"), game.Server);
            // The object cache is read after the call, to show whether the lead plate's code was
            // stored under smithingplus:metalMaterials.
            var cache = (IDictionary)game.Server.ObjectCache["smithingplus:metalMaterials"];
            Console.WriteLine($"Metal of game:plate-lead: {lead ?? "none"}, cached: {cache.Contains(Get("game:plate-lead").Code)}");

            Type scrape = AccessTools.TypeByName("SmithingPlus.BitsRecovery.CollectibleBehaviorScrapeCrucible");
            // Invoke writes the ref handling argument back into this array, so args[5] holds what
            // the behaviour set; 0.5 is the seconds used, and the null is the entity selection.
            object[] args = { 0.5f, player.Inventory.ActiveHotbarSlot, player.Entity, new BlockSelection { Position = Rock }, null, EnumHandling.PassThrough };
            // The behaviour is created with the chisel as its collectible and called as if the
            // player were aiming at the granite block.
            object step = AccessTools.Method(scrape, "OnHeldInteractStep").Invoke(Activator.CreateInstance(scrape, Get("game:chisel-iron")), args);
            Console.WriteLine($"Scraping at {game.Server.World.BlockAccessor.GetBlock(Rock).Code}: step answers {step}, handling {args[5]}");
        }
    }
}
