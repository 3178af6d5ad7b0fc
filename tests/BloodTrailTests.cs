using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Xunit;

namespace Tests
{
    public class BloodTrailTests : GameTest
    {
        private Player player;
        private EntityAgent wolf;

        /// <summary>
        /// The configs and the wolf entity type are in place before Game.Start, so the started game
        /// uses them. The y argument lets a test stand the wolf on top of a partial block that was
        /// placed beforehand.
        /// </summary>
        private void Start(string serverConfig = "{}", string clientConfig = "{}", double y = 1)
        {
            AddWolf();
            WriteConfig("BloodTrail-Server.json", serverConfig);
            WriteConfig("BloodTrail-Client.json", clientConfig);
            Game.Start();
            player = Game.JoinPlayer("player");
            wolf = Game.SpawnEntity("game:wolf", 0.5, y, 0.5);
        }

        private void Hit(float damage, bool byPlayer = true)
        {
            // A hit not from the player uses a bare EntityAgent as its source, so only the player
            // check differs between the two cases.
            wolf.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Entity, SourceEntity = byPlayer ? player.Entity : new EntityAgent() }, damage);
            // The 50 ms give the server time to react and let isBleeding reach the client before
            // the caller asserts.
            Game.RunFor(50);
        }

        private bool Bleeding(Entity entity) => entity.WatchedAttributes.GetBool("isBleeding");

        private Entity ClientWolf => Game.Client.GameWorld.LoadedEntities[wolf.EntityId];

        private float Health => wolf.WatchedAttributes.GetTreeAttribute("health").GetFloat("currenthealth");

        private List<SimpleParticleProperties> Particles => Game.Client.GameWorld.SpawnedParticles;

        /// <summary>
        /// Reads the private timers dictionary of the client event manager by reflection, so a test
        /// can see a particle timer being removed.
        /// </summary>
        private int ClientTimers => Traverse.Create(Game.Client.Events).Field("timers").GetValue<System.Collections.IDictionary>().Count;

        [Fact]
        public void AHardHitBleedsTakesBleedDamageAndStopsOnItsOwn()
        {
            Start("""{ "BleedingDuration": 2, "BleedDamageEnabled": true }""");

            Hit(3);
            Assert.True(Bleeding(wolf) && Bleeding(ClientWolf));
            // After 1300 ms one bleed tick of 0.17 has been taken from the 7 left by the hit, and
            // the client's health tree matches to three decimals.
            Game.RunFor(1300);
            Assert.Equal(7 - 0.17f, Health, 3);
            Assert.Equal(7 - 0.17f, ClientWolf.WatchedAttributes.GetTreeAttribute("health").GetFloat("currenthealth"), 3);
            // At 2450 ms in total, the 2 s duration has run out on both sides.
            Game.RunFor(1100);
            Assert.False(Bleeding(wolf) || Bleeding(ClientWolf));
            // The server config is written back with the default tick interval added beside the
            // two keys that were given.
            Assert.Contains("\"BleedDamageTick\": 1.0", File.ReadAllText(Path.Combine(Game.ModConfigPath, "BloodTrail-Server.json")));
        }

        /// <summary>
        /// Rows: damage 1 is too small. Damage 3 from a non-player bleeds only once CausedByPlayer
        /// is false. A BleedingChance of 0 blocks even a qualifying player hit.
        /// </summary>
        [Theory]
        [InlineData("{}", 1, true, false)]
        [InlineData("{}", 3, false, false)]
        [InlineData("""{ "CausedByPlayer": false }""", 3, false, true)]
        [InlineData("""{ "BleedingChance": 0 }""", 3, true, false)]
        public void OnlyAHitAboveTheThresholdFromAPlayerStartsBleeding(string config, float damage, bool byPlayer, bool bleeds)
        {
            Start(config);

            Hit(damage, byPlayer);

            Assert.Equal(bleeds, Bleeding(wolf));
        }

        [Fact]
        public void BleedingStopsDurationAfterTheLastHit()
        {
            Start("""{ "BleedingDuration": 1 }""");

            Hit(3);
            // The first hit lands at 0 and the second at 650 ms. At 1400 ms only 750 ms have
            // passed since the second hit, so a 1 s bleed still runs, although counted from the
            // first hit it would have ended. By 1900 ms it is over.
            Game.RunFor(600);
            Hit(3);
            Game.RunFor(700);
            Assert.True(Bleeding(wolf));
            Game.RunFor(500);
            Assert.False(Bleeding(wolf));
            // Two hits of 3 from 10, with no bleed damage taken while BleedDamageEnabled is left
            // unset.
            Assert.Equal(4, Health);
        }

        [Fact]
        public void TheBleedTickThatWouldTakeTheLastHealthKills()
        {
            Start("""{ "BleedDamageEnabled": true }""");

            // 9.9 leaves 0.1 health, less than one bleed tick, so the first tick is expected to
            // kill the wolf on both sides.
            Hit(9.9f);
            Game.RunFor(1300);

            Assert.False(wolf.Alive);
            Assert.False(ClientWolf.Alive);
        }

        [Fact]
        public void MissingOrUnreadableConfigFilesAreWrittenWithTheDefaults()
        {
            // The server file exists but cannot be parsed, and the client file is absent; both
            // must come out holding their defaults.
            WriteConfig("BloodTrail-Server.json", "not json");

            Game.Start();

            Assert.Contains("\"BleedingDuration\": 13", File.ReadAllText(Path.Combine(Game.ModConfigPath, "BloodTrail-Server.json")));
            Assert.Contains("\"BleedEffect\": true", File.ReadAllText(Path.Combine(Game.ModConfigPath, "BloodTrail-Client.json")));
        }

        [Fact]
        public void ABleedingWolfLeavesParticlesInTheConfiguredColourUntilItStops()
        {
            // A snow layer 0.375 high at y 1 puts its top at 1.375, which is where the wolf is
            // spawned.
            Game.SetBlock(new BlockPos(0, 1, 0), "game:snowlayer-3", new Cuboidf(0, 0, 0, 1, 0.375f, 1));
            Start("""{ "BleedingDuration": 1 }""", """{ "BleedTickInMS": 20, "BloodParticlesColor": { "X": 0, "Y": 1, "Z": 0, "W": 1 } }""", 1.375);

            Hit(3);
            Game.RunFor(300);
            // The timer count is taken while the wolf bleeds, so it can be compared after bleeding
            // stops.
            int timers = ClientTimers;

            // One particle sits exactly on the snow surface; others start above it in the packed
            // colour built from the configured colour vector.
            Assert.Contains(Particles, particle => particle.MinPos.Y == 1.375);
            Assert.Contains(Particles, particle => particle.MinPos.Y > 1.375 && particle.Color == unchecked((int)0xFF00FF00));
            // By now the 1 s bleed is over. Moving the wolf must add no particles, and the client
            // must hold one timer fewer than while bleeding.
            Game.RunFor(1000);
            int count = Particles.Count;
            for (int step = 0; step < 4; step++)
            {
                wolf.Pos.X += 0.3;
                Game.RunFor(50);
            }
            Assert.Equal((count, timers - 1), (Particles.Count, ClientTimers));
        }

        [Fact]
        public void WithBleedEffectOffNoParticles()
        {
            Start(clientConfig: """{ "BleedEffect": false }""");

            Hit(3);
            Game.RunFor(200);

            // The client still learns that the wolf bleeds; only the visuals are turned off.
            Assert.True(Bleeding(ClientWolf));
            Assert.Empty(Particles);
        }

        /// <summary>
        /// Horizontal motion raises the quantity range (1–1, 1–3, 3–7), and at 0.1 it raises the
        /// max size to 0.8. A rainfall of 0.5 halves the life from 10 to 5.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 1, 1, 10, 0.6f)]
        [InlineData(0.05, 0, 1, 3, 10, 0.6f)]
        [InlineData(0.1, 0, 3, 7, 10, 0.8f)]
        [InlineData(0, 0.5f, 1, 1, 5, 0.6f)]
        public void AmountSizeAndLifeFollowMotionAndRain(double motion, float rainfall, int min, int max, float life, float maxSize)
        {
            Start(clientConfig: """{ "BleedTickInMS": 20 }""");
            wolf.Pos.Motion.X = motion;
            Game.Rainfall = rainfall;

            Hit(3);
            Game.RunFor(100);

            // Only the first particle is checked; ShouldDieInLiquid is expected in every row.
            SimpleParticleProperties particle = Particles.First();
            Assert.Equal((min, max, life, maxSize, true), ((int)particle.MinQuantity, (int)particle.MaxQuantity, particle.LifeLength, particle.MaxSize, particle.ShouldDieInLiquid));
        }

        [Theory]
        [InlineData("RainbowBlood")]
        [InlineData("ConfettiBlood")]
        public void RainbowAndConfettiBloodOverrideTheColour(string mode)
        {
            Start(clientConfig: $$"""{ "BleedTickInMS": 20, "{{mode}}": true, "BloodParticlesColor": { "X": 0, "Y": 1, "Z": 0, "W": 1 } }""");

            Hit(3);
            Game.RunFor(100);

            // Neither mode may produce the configured colour. Rainbow yields exactly one colour
            // value within the 100 ms, and confetti yields anything else.
            var colours = Particles.Select(particle => particle.Color).Distinct().ToList();
            Assert.DoesNotContain(unchecked((int)0xFF00FF00), colours);
            Assert.Equal(mode == "RainbowBlood", colours.SequenceEqual(new[] { unchecked((int)0xFFFF0000) }));
        }

        /// <summary>
        /// Landing drops float on top of a low block: at 1.25 on short grass, at 1.5 on a slab, and
        /// at -2.625 on snow at y -3. A full stone block gives no float, and snow at y -7 is too
        /// far below the wolf at 1.2.
        /// </summary>
        [Theory]
        [InlineData("game:tallgrass-short-free-snow2", 0.25f, 1, 1.25)]
        [InlineData("game:slab-stone-down", 0.5f, 1, 1.5)]
        [InlineData("game:snowlayer-3", 0.375f, -3, -2.625)]
        [InlineData("game:stone", 1, 1, null)]
        [InlineData("game:snowlayer-3", 0.375f, -7, null)]
        public void OverALowBlockWithinEightBelowDropsFloatOnIt(string code, float height, int blockY, double? floatY)
        {
            Game.SetBlock(new BlockPos(0, blockY, 0), code, new Cuboidf(0, 0, 0, 1, height, 1));
            Start(clientConfig: """{ "BleedTickInMS": 20 }""", y: 1.2);

            Hit(3);
            Game.RunFor(300);
            // A null floatY compares false, so only the deep snow case waits here. Its drops are
            // still falling after 300 ms, so none float yet; then 600 ms more are run.
            if (floatY < 0)
            {
                Assert.Empty(Floating());
                Game.RunFor(600);
            }

            Assert.Equal(floatY, Floating().Select(particle => (double?)Math.Round(particle.MinPos.Y, 3)).FirstOrDefault());
            // Expects one to four floating particles when a float height is given, and none
            // otherwise.
            Assert.InRange(Floating().Count, floatY == null ? 0 : 1, 4);
        }

        /// <summary>
        /// Floating particles are recognised by their zero vertical velocity.
        /// </summary>
        private List<SimpleParticleProperties> Floating() => Particles.Where(particle => particle.MinVelocity.Y == 0).ToList();
    }
}
