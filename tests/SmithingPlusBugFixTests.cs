using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Tests
{
    public class SmithingPlusBugFixTests : GameTest
    {
        private Item ingot;

        private void AddMetals()
        {
            ingot = Game.AddItem("game:ingot-iron", 64, "{\"meltingPoint\": 1482}");
            Game.AddItem("game:ironbloom", 1, "{\"metal\": \"iron\", \"workableTemperature\": 900}");
        }

        private static object Call(string type, string method, params object[] args)
        {
            return AccessTools.Method(AccessTools.TypeByName("SmithingPlus." + type), method, args.Select(arg => arg.GetType()).ToArray()).Invoke(null, args);
        }

        private float WorkableTemperature(string code) => (float)Call("Util.ItemStackExtensions", "GetWorkableTemperature", new ItemStack(Game.Collectibles[code]));

        private static SmithingRecipe Recipe(Item from, Item to)
        {
            return new SmithingRecipe { Output = new JsonItemStack { ResolvedItemstack = new ItemStack(to) }, Ingredients = new[] { new CraftingRecipeIngredient { ResolvedItemStack = new ItemStack(from) } } };
        }

        [Fact]
        public void IronBloomAnswersItsWorkableTemperature()
        {
            AddMetals();
            Game.Start();

            Assert.Equal(4, Game.LogLines.Count(line => line.Contains("Notification: Applied SmithingPlus")));
            Assert.Equal(900f, WorkableTemperature("game:ironbloom"));
            Assert.Equal(741f, WorkableTemperature("game:ingot-iron"));
        }

        [Fact]
        public void RecipeLookupsAnswerFromIndexesBuiltOnFirstUse()
        {
            AddMetals();
            Item plate = Game.AddItem("game:plate-iron");
            SmithingRecipe anvil = Recipe(ingot, plate);
            var grid = new GridRecipe { RecipeIngredients = new IRecipeIngredient[] { new CraftingRecipeIngredient { ResolvedItemStack = new ItemStack(plate) } } };
            Game.SmithingRecipes.Add(anvil);
            Game.GridRecipes.Add(grid);
            Game.Start();
            SmithingRecipe beforeFirstUse = Recipe(ingot, Game.AddItem("game:sheet-iron"));
            Game.SmithingRecipes.Add(beforeFirstUse);

            Assert.Same(anvil, Call("Util.CollectibleExtensions", "GetSmithingRecipe", plate, Game.Server));
            Assert.Null(Call("Util.CollectibleExtensions", "GetSmithingRecipe", ingot, Game.Server));
            Assert.Equal(new[] { anvil, beforeFirstUse }, (IEnumerable<SmithingRecipe>)Call("Util.CollectibleExtensions", "GetSmithingRecipesAsIngredient", ingot, Game.Server));
            Assert.Equal(new[] { grid }, (IEnumerable<GridRecipe>)Call("Util.CollectibleExtensions", "GetGridRecipesAsIngredient", plate, Game.Server));
            Assert.Empty((IEnumerable<GridRecipe>)Call("Util.CollectibleExtensions", "GetGridRecipesAsIngredient", ingot, Game.Server));

            Game.SmithingRecipes.Add(Recipe(ingot, plate));
            Assert.Equal(2, ((IEnumerable<SmithingRecipe>)Call("Util.CollectibleExtensions", "GetSmithingRecipesAsIngredient", ingot, Game.Server)).Count());
            Assert.Equal(3, ((IEnumerable<SmithingRecipe>)Call("Util.CollectibleExtensions", "GetSmithingRecipesAsIngredient", ingot, Game.Client)).Count());
        }

        [Fact]
        public void MaterialWithoutMetalIsResolvedOnceThenCached()
        {
            AddMetals();
            Item plate = Game.AddItem("game:plate-lead");
            var workPiece = new ItemStack(ingot);
            workPiece.Attributes["madeFrom"] = Game.AddItem("game:nugget-tin").Code.ToString();
            Game.Start();

            Assert.Null(Call("Common.Metal.MetalMaterialExtensions", "GetOrCacheMetalMaterial", plate, Game.Server));
            Assert.Null(Call("Common.Metal.MetalMaterialExtensions", "GetOrCacheMetalMaterial", workPiece, Game.Server));
            Game.AddItem("game:ingot-lead", 64, "{\"meltingPoint\": 327}");
            Game.AddItem("game:ingot-tin", 64, "{\"meltingPoint\": 232}");

            Assert.NotNull(Call("Common.Metal.MetalMaterialExtensions", "GetMetalMaterial", plate, Game.Server));
            Assert.Null(Call("Common.Metal.MetalMaterialExtensions", "GetOrCacheMetalMaterial", plate, Game.Server));
            Assert.Null(Call("Common.Metal.MetalMaterialExtensions", "GetOrCacheMetalMaterial", workPiece, Game.Server));
        }

        [Fact]
        public void ScrapingRunsOnlyAtACrucibleInReach()
        {
            AddMetals();
            Item chisel = Game.AddItem("game:chisel-iron");
            BlockPos rock = new BlockPos(0, 0, 1), near = new BlockPos(1, 0, 0), far = new BlockPos(20, 0, 0);
            Game.SetBlock(rock, "game:rock-granite");
            Type crucibleType = AccessTools.TypeByName("SmithingPlus.BitsRecovery.BlockEntityCrucible");
            Game.PlaceBlockEntity(near, (BlockEntity)Activator.CreateInstance(crucibleType, (object)new[] { new ItemStack(ingot) }));
            Game.PlaceBlockEntity(far, (BlockEntity)Activator.CreateInstance(crucibleType, (object)new[] { new ItemStack(ingot) }));
            Game.Start();
            var player = Game.JoinPlayer("smith");
            Type behaviorType = AccessTools.TypeByName("SmithingPlus.BitsRecovery.CollectibleBehaviorScrapeCrucible");
            object behavior = Activator.CreateInstance(behaviorType, chisel);

            (object, EnumHandling) Act(string method, float seconds, BlockPos pos)
            {
                object[] args = { seconds, new DummySlot(new ItemStack(chisel)), player.Entity, new BlockSelection { Position = pos }, null, EnumHandling.PassThrough };
                return (AccessTools.Method(behaviorType, method).Invoke(behavior, args), (EnumHandling)args[5]);
            }

            Assert.Equal((false, EnumHandling.PassThrough), Act("OnHeldInteractStep", 0.5f, rock));
            Assert.Equal((false, EnumHandling.PassThrough), Act("OnHeldInteractStep", 0.5f, far));
            Assert.Equal((true, EnumHandling.PreventSubsequent), Act("OnHeldInteractStep", 0.5f, near));
            Assert.Equal(EnumHandling.PassThrough, Act("OnHeldInteractStop", 1.5f, far).Item2);
            Assert.Empty(Game.Server.GameWorld.LoadedEntities.Values.OfType<Vintagestory.API.Common.Entities.EntityItem>());

            Assert.Equal(EnumHandling.PreventSubsequent, Act("OnHeldInteractStop", 1.5f, near).Item2);
            Assert.Equal(ingot, Game.Server.GameWorld.LoadedEntities.Values.OfType<Vintagestory.API.Common.Entities.EntityItem>().Single().Itemstack.Collectible);
            Assert.Equal((false, EnumHandling.PassThrough), Act("OnHeldInteractStep", 0.5f, near));
        }

        [Theory]
        [InlineData("1.8.3")]
        [InlineData(null)]
        public void OtherSmithingPlusVersionPatchesNothing(string version)
        {
            AddMetals();
            Mod smithingPlus = Game.Mods.Single(mod => mod.Info.ModID == "smithingplus");
            if (version == null)
            {
                Game.Mods.Remove(smithingPlus);
            }
            else
            {
                smithingPlus.Info.Version = version;
            }
            Game.Start();

            Assert.Contains(Game.LogLines, line => line.Contains("Warning") && line.Contains("and SmithingPlus " + (version ?? "not loaded") + ". Patches were not applied."));
            Assert.DoesNotContain(Game.LogLines, line => line.Contains("Applied SmithingPlus"));
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains("smithingplusbugfix"));
            if (version != null)
            {
                Assert.Equal(741f, WorkableTemperature("game:ironbloom"));
            }
        }
    }
}
