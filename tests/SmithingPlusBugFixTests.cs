/*
 * Tests the SmithingPlus bug fix mod, which patches the separate SmithingPlus mod. It reaches
 * SmithingPlus's internal static helpers and types by name through reflection and calls them
 * against a started game. The tests cover the workable temperature of an iron bloom, recipe
 * lookups whose indexes are built on first use per side, and a material cache that also keeps null
 * results. They also cover crucible scraping with a chisel, limited to a crucible in reach, and
 * the refusal to patch when the SmithingPlus version differs or the mod is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Tests
{
    public class SmithingPlusBugFixTests : GameTest
    {
        /// <summary>
        /// Type names inside the SmithingPlus namespace; Call adds the namespace prefix.
        /// </summary>
        private const string Lookups = "Util.CollectibleExtensions", Metals = "Common.Metal.MetalMaterialExtensions";
        private Item ingot;

        /// <summary>
        /// The ingot carries a melting point in its attributes; the bloom carries its metal and its
        /// own workable temperature.
        /// </summary>
        private void AddMetals()
        {
            ingot = Game.AddItem("game:ingot-iron", 64, "{\"meltingPoint\": 1482}");
            Game.AddItem("game:ironbloom", 1, "{\"metal\": \"iron\", \"workableTemperature\": 900}");
        }

        /// <summary>
        /// Finds the static method by the runtime types of the arguments and invokes it, so no
        /// argument may be null, since GetType is called on each.
        /// </summary>
        private static object Call(string type, string method, params object[] args)
        {
            return AccessTools.Method(AccessTools.TypeByName("SmithingPlus." + type), method, args.Select(arg => arg.GetType()).ToArray()).Invoke(null, args);
        }

        private float WorkableTemperature(string code) => (float)Call("Util.ItemStackExtensions", "GetWorkableTemperature", new ItemStack(Game.Collectibles[code]));

        private static SmithingRecipe Recipe(Item from, Item to) => new SmithingRecipe { Output = new JsonItemStack { ResolvedItemstack = new ItemStack(to) }, Ingredients = new[] { new CraftingRecipeIngredient { ResolvedItemStack = new ItemStack(from) } } };

        [Fact]
        public void IronBloomAnswersItsWorkableTemperature()
        {
            AddMetals();
            Game.Start();

            // Start logs four such notifications.
            Assert.Equal(4, Game.LogLines.Count(line => line.Contains("Notification: Applied SmithingPlus")));
            Assert.Equal(900f, WorkableTemperature("game:ironbloom"));
            // The ingot's 741 is half of its melting point of 1482, while the bloom answers its
            // own attribute of 900.
            Assert.Equal(741f, WorkableTemperature("game:ingot-iron"));
        }

        [Fact]
        public void RecipeLookupsAnswerFromIndexesBuiltOnFirstUse()
        {
            AddMetals();
            Item plate = Game.AddItem("game:plate-iron");
            SmithingRecipe anvil = Recipe(ingot, plate);
            var grid = new GridRecipe { RecipeIngredients = new IRecipeIngredient[] { new CraftingRecipeIngredient { ResolvedItemStack = new ItemStack(plate) } } };
            // Matches by wildcard codes rather than a resolved stack: game:plate-* covers the
            // plate, and game:*-iron covers the ingot.
            var anyPlate = new GridRecipe { RecipeIngredients = new IRecipeIngredient[] { new CraftingRecipeIngredient { Code = "game:plate-*" }, new CraftingRecipeIngredient { Code = "game:*-iron" } } };
            Game.SmithingRecipes.Add(anvil);
            Game.GridRecipes.AddRange(new[] { grid, anyPlate });
            Game.Start();
            // Added after Start but before any lookup, so the index built on first use still
            // includes it.
            SmithingRecipe beforeFirstUse = Recipe(ingot, Game.AddItem("game:sheet-iron"));
            Game.SmithingRecipes.Add(beforeFirstUse);

            IEnumerable<SmithingRecipe> UsesOfIngot(ICoreAPI api) => (IEnumerable<SmithingRecipe>)Call(Lookups, "GetSmithingRecipesAsIngredient", ingot, api);

            Assert.Same(anvil, Call(Lookups, "GetSmithingRecipe", plate, Game.Server));
            // The lookup goes by recipe output, and the ingot is only ever an ingredient.
            Assert.Null(Call(Lookups, "GetSmithingRecipe", ingot, Game.Server));
            Assert.Equal(new[] { anvil, beforeFirstUse }, UsesOfIngot(Game.Server));
            Assert.Equal(new[] { grid, anyPlate }, (IEnumerable<GridRecipe>)Call(Lookups, "GetGridRecipesAsIngredient", plate, Game.Server));
            Assert.Equal(new[] { anyPlate }, (IEnumerable<GridRecipe>)Call(Lookups, "GetGridRecipesAsIngredient", ingot, Game.Server));
            // The bloom matches neither wildcard nor any resolved ingredient.
            Assert.Empty((IEnumerable<GridRecipe>)Call(Lookups, "GetGridRecipesAsIngredient", Game.Collectibles["game:ironbloom"], Game.Server));

            // The server index already exists, so this later recipe is not seen there and the
            // server still counts two. The client index is first built by the call below, so it
            // counts all three.
            Game.SmithingRecipes.Add(Recipe(ingot, plate));
            Assert.Equal(2, UsesOfIngot(Game.Server).Count());
            Assert.Equal(3, UsesOfIngot(Game.Client).Count());
        }

        [Fact]
        public void MaterialWithoutMetalIsResolvedOnceThenCached()
        {
            AddMetals();
            Item plate = Game.AddItem("game:plate-lead");
            var workPiece = new ItemStack(ingot);
            // The work piece's material comes from its madeFrom attribute, which names a tin
            // nugget while no tin ingot is registered yet.
            workPiece.Attributes["madeFrom"] = Game.AddItem("game:nugget-tin").Code.ToString();
            Game.Start();
            object Cached(object of) => Call(Metals, "GetOrCacheMetalMaterial", of, Game.Server);

            // With no lead or tin ingot yet, both resolve to null.
            Assert.Null(Cached(plate));
            Assert.Null(Cached(workPiece));
            Game.AddItem("game:ingot-lead", 64, "{\"meltingPoint\": 327}");
            Game.AddItem("game:ingot-tin", 64, "{\"meltingPoint\": 232}");

            // The uncached lookup now finds the plate's material, but the cached calls keep
            // returning the null stored earlier.
            Assert.NotNull(Call(Metals, "GetMetalMaterial", plate, Game.Server));
            Assert.Null(Cached(plate));
            Assert.Null(Cached(workPiece));
        }

        [Fact]
        public void ScrapingRunsOnlyAtACrucibleInReach()
        {
            AddMetals();
            Item chisel = Game.AddItem("game:chisel-iron");
            // A rock with no crucible, a crucible at x 1 and another at x 20.
            BlockPos rock = new BlockPos(0, 0, 1), near = new BlockPos(1, 0, 0), far = new BlockPos(20, 0, 0);
            Game.SetBlock(rock, "game:rock-granite");
            foreach (BlockPos pos in new[] { near, far })
            {
                // Each crucible is constructed holding one iron ingot.
                Game.PlaceBlockEntity(pos, (BlockEntity)Activator.CreateInstance(AccessTools.TypeByName("SmithingPlus.BitsRecovery.BlockEntityCrucible"), (object)new[] { new ItemStack(ingot) }));
            }
            Game.Start();
            var player = Game.JoinPlayer("smith");
            Type behaviorType = AccessTools.TypeByName("SmithingPlus.BitsRecovery.CollectibleBehaviorScrapeCrucible");
            object behavior = Activator.CreateInstance(behaviorType, chisel);

            (object, EnumHandling) Act(string method, float seconds, BlockPos pos)
            {
                // The arguments follow the behaviour's held-interact methods, with the handling
                // value passed by reference in the last slot.
                object[] args = { seconds, new DummySlot(new ItemStack(chisel)), player.Entity, new BlockSelection { Position = pos }, null, EnumHandling.PassThrough };
                // Invoke writes the by-ref handling back into args, so it is read after the call.
                return (AccessTools.Method(behaviorType, method).Invoke(behavior, args), (EnumHandling)args[5]);
            }

            // Only a crucible in reach is handled; the rock and the far crucible pass through.
            Assert.Equal((false, EnumHandling.PassThrough), Act("OnHeldInteractStep", 0.5f, rock));
            Assert.Equal((false, EnumHandling.PassThrough), Act("OnHeldInteractStep", 0.5f, far));
            Assert.Equal((true, EnumHandling.PreventSubsequent), Act("OnHeldInteractStep", 0.5f, near));
            Assert.Equal(EnumHandling.PassThrough, Act("OnHeldInteractStop", 1.5f, far).Item2);
            // Stopping after 1.5 s at the near crucible scrapes it, dropping its ingot as a single
            // item entity.
            Assert.Equal(EnumHandling.PreventSubsequent, Act("OnHeldInteractStop", 1.5f, near).Item2);
            Assert.Equal(ingot, Game.Server.GameWorld.LoadedEntities.Values.OfType<EntityItem>().Single().Itemstack.Collectible);
            // The emptied crucible is no longer handled.
            Assert.Equal((false, EnumHandling.PassThrough), Act("OnHeldInteractStep", 0.5f, near));
        }

        [Theory]
        [InlineData("1.8.3")]
        [InlineData(null)]
        public void OtherSmithingPlusVersionPatchesNothing(string version)
        {
            AddMetals();
            Mod smithingPlus = Game.Mods.Single(mod => mod.Info.ModID == "smithingplus");
            smithingPlus.Info.Version = version;
            if (version == null)
            {
                Game.Mods.Remove(smithingPlus);
            }
            Game.Start();

            Assert.Contains(Game.LogLines, line => line.Contains("Warning") && line.Contains("and SmithingPlus " + (version ?? "not loaded") + ". Patches were not applied."));
            Assert.DoesNotContain(Game.LogLines, line => line.Contains("Applied SmithingPlus"));
            // No patched method may list the bug fix mod among its Harmony owners.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains("smithingplusbugfix"));
            if (version != null)
            {
                // Without the patches, the bloom answers 741 like the iron ingot rather than its
                // own 900.
                Assert.Equal(741f, WorkableTemperature("game:ironbloom"));
            }
        }
    }
}
