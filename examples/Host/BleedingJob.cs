/*
 * Writes a BloodTrail server config with a 2 s bleed and bleed damage on, and sets a snow layer
 * block 0.375 high at (10, 1, 10). Run puts one wolf on that snow and another beside it, hits them
 * for 3 and 0.5, and runs the game in real time. It prints the bleeding flag on both sides, the
 * health each second, the client's particle spawns and any spawns that still come after bleeding
 * stops.
 */
using System;
using System.IO;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Host;

namespace Host
{
    /// <summary>BloodTrail: a wolf standing on a snow layer is hit hard, bleeds, takes bleed damage and stops; another is hit lightly.</summary>
    public static class BleedingJob
    {
        public static void Setup(StandInGame game)
        {
            Directory.CreateDirectory(game.ModConfigPath);
            File.WriteAllText(Path.Combine(game.ModConfigPath, "BloodTrail-Server.json"), """{ "BleedingDuration": 2, "BleedDamageEnabled": true }""");
            game.SetBlock(new BlockPos(10, 1, 10), "game:snowlayer-3", new Cuboidf(0, 0, 0, 1, 0.375f, 1));
        }

        public static void Run(StandInGame game, Player player)
        {
            // Setup writes only the server file, so this shows whether the mod wrote the client
            // file itself when the game started.
            Console.WriteLine($"Bleeding: BloodTrail-Client.json written with the defaults: {File.Exists(Path.Combine(game.ModConfigPath, "BloodTrail-Client.json"))}");
            // A y of 1.375 is the snow block's y of 1 plus its 0.375 collision box top, so this
            // wolf stands on the snow while the other stands at y 1, two blocks away.
            EntityAgent wolf = game.SpawnEntity("game:wolf", 10.5, 1.375, 10.5);
            EntityAgent lightlyHit = game.SpawnEntity("game:wolf", 12.5, 1, 10.5);
            Entity clientWolf = game.Client.GameWorld.LoadedEntities[wolf.EntityId];
            var hit = new DamageSource { Source = EnumDamageSource.Player, SourceEntity = player.Entity };
            wolf.ReceiveDamage(hit, 3);
            lightlyHit.ReceiveDamage(hit, 0.5f);
            game.RunFor(100);
            Console.WriteLine($"Bleeding: hit for 3, bleeding on server {Bleeding(wolf)} and client {Bleeding(clientWolf)}; hit for 0.5, bleeding {Bleeding(lightlyHit)}");
            for (int second = 1; second <= 2; second++)
            {
                game.RunFor(1000);
                Console.WriteLine($"Bleeding: after {second} s health {Health(wolf):0.00}, bleeding {Bleeding(wolf)}");
            }
            game.RunFor(300);
            var particles = game.Client.GameWorld.SpawnedParticles;
            var floating = particles.Where(particle => particle.MinVelocity.Y == 0).ToList();
            Console.WriteLine($"Bleeding: stopped {!Bleeding(wolf)}, {particles.Count} particle spawns, colour {particles.First().Color:X8}, {floating.Count} floating at y {floating.FirstOrDefault()?.MinPos.Y}");
            int count = particles.Count;
            game.RunFor(300);
            Console.WriteLine($"Bleeding: particle spawns after it stopped: {particles.Count - count}");
        }

        private static bool Bleeding(Entity entity) => entity.WatchedAttributes.GetBool("isBleeding");

        private static float Health(Entity entity) => entity.WatchedAttributes.GetTreeAttribute("health").GetFloat("currenthealth");
    }
}
