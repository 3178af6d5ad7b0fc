/*
 * Tests the corpse drop mod. A dead wolf that the player has harvested drops the rest of its
 * harvest inventory as item entities when the player interacts with it within reach, and the
 * corpse is then removed. The constructor starts the game and joins the player, while each test
 * spawns and kills its own wolf. The file also checks that the server and client mod instances
 * share one Harmony prefix on the harvestable behaviour's OnInteract, and that the prefix goes
 * only when both are disposed.
 */
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace Tests
{
    public class CorpseDropTests : GameTest
    {
        private readonly Player player;

        public CorpseDropTests()
        {
            AddWolf();
            Game.Start();
            player = Game.JoinPlayer("player");
        }

        /// <summary>
        /// Kills the wolf at once; harvesting marks it as harvested by the player while its
        /// inventory still holds the drops.
        /// </summary>
        private EntityAgent Corpse(double x, bool harvested)
        {
            EntityAgent wolf = Game.SpawnEntity("game:wolf", x, 0, 0);
            wolf.Die(new DamageSource());
            if (harvested)
            {
                wolf.GetBehavior<EntityBehaviorHarvestable>().SetHarvested(player);
            }
            return wolf;
        }

        /// <summary>
        /// Reads the behaviour's private inv field by reflection.
        /// </summary>
        private static InventoryGeneric Contents(Entity wolf) => Traverse.Create(wolf.GetBehavior<EntityBehaviorHarvestable>()).Field<InventoryGeneric>("inv").Value;

        [Fact]
        public void HarvestedCorpseNearbyDropsWhatIsLeftAndDecays()
        {
            EntityAgent wolf = Corpse(2, true);

            Game.Interact(player, wolf);

            var drops = Game.Server.GameWorld.LoadedEntities.Values.OfType<EntityItem>().ToList();
            // Both stacks of the wolf's harvest drops appear at the corpse's position, x 2.
            Assert.Equal(new[] { "2x game:redmeat-raw", "1x game:hide-raw-medium" }, drops.Select(drop => drop.Itemstack.ToString()));
            Assert.All(drops, drop => Assert.Equal((2, 0, 0), (drop.Pos.X, drop.Pos.Y, drop.Pos.Z)));
            Assert.True(Contents(wolf).Empty);
            Assert.False(Game.Server.GameWorld.LoadedEntities.ContainsKey(wolf.EntityId));
            Assert.False(Game.Client.GameWorld.LoadedEntities.ContainsKey(wolf.EntityId));
        }

        [Fact]
        public void EachSideLeavesThePatchUntilTheLastGoesAndOtherModsKeepTheirs()
        {
            EntityAgent wolf = Corpse(2, true);
            var onInteract = AccessTools.Method(typeof(EntityBehaviorHarvestable), "OnInteract");
            // There is exactly one prefix even though both the server and the client instance are
            // loaded.
            Assert.Single(Harmony.GetPatchInfo(onInteract).Prefixes);
            void DisposeMod(CoreApi side)
            {
                ModSystem system = side.Loader.Systems.Single(system => system.Mod?.Info.ModID == "immersivecorpsedrop");
                system.Dispose();
                side.Loader.Systems.Remove(system);
            }

            DisposeMod(Game.Server);
            // With the server instance gone, the client instance keeps the patch, so the
            // interaction still drops both stacks.
            Game.Interact(player, wolf);
            Assert.Equal(2, Game.Server.GameWorld.LoadedEntities.Values.OfType<EntityItem>().Count());

            DisposeMod(Game.Client);
            Assert.Empty(Harmony.GetPatchInfo(onInteract).Prefixes);
            // Removing this mod's prefix leaves the other mod's TryPutInto patch in place.
            Assert.Contains("smartbarrelshiftclick", Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemSlot), nameof(ItemSlot.TryPutInto))).Owners);
        }

        [Theory]
        [InlineData(3.7, true, true)]
        [InlineData(3.8, true, false)]
        [InlineData(2, false, false)]
        public void OnlyAHarvestedCorpseWithinReachDrops(double distance, bool harvested, bool drops)
        {
            EntityAgent wolf = Corpse(distance, harvested);

            Game.Interact(player, wolf);

            Assert.Equal(drops ? 2 : 0, Game.Server.GameWorld.LoadedEntities.Values.OfType<EntityItem>().Count());
            Assert.Equal(!drops, Game.Server.GameWorld.LoadedEntities.ContainsKey(wolf.EntityId));
            Assert.Equal(harvested && !drops ? 2 : 0, Contents(wolf).Count(slot => !slot.Empty));
            // In no row is the harvest inventory opened for the player.
            Assert.False(Contents(wolf).HasOpened(player));
        }
    }
}
