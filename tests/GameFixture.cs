using System;
using System.IO;
using Vintagestory.API.Common;
using Vintagestory.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh stand-in game per test, with its own ModConfig folder, shut down after the test.</summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own game; the assembly
        /// setting above runs tests one at a time.
        /// </summary>
        protected readonly StandInGame Game = new StandInGame();

        /// <summary>A wolf as the game's asset gives it: health 10, harvestable into 2 raw meat and 1 hide, decaying when dead.</summary>
        protected void AddWolf()
        {
            Game.AddItem("game:redmeat-raw");
            Game.AddItem("game:hide-raw-medium");
            // Only the server behaviors carry health, decay and drops; the client gets a bare
            // harvestable.
            Game.AddEntityType("game:entities/land/wolf.json", """
                { "code": "wolf",
                  "server": { "behaviors": [ { "code": "health", "maxhealth": 10 }, { "code": "deaddecay" },
                    { "code": "harvestable", "drops": [ { "code": "game:redmeat-raw", "quantity": 2 }, { "code": "game:hide-raw-medium", "quantity": 1 } ] } ] },
                  "client": { "behaviors": [ { "code": "harvestable" } ] } }
                """);
        }

        /// <summary>
        /// Creates the ModConfig folder on demand; Dispose removes it again.
        /// </summary>
        protected void WriteConfig(string file, string json)
        {
            Directory.CreateDirectory(Game.ModConfigPath);
            File.WriteAllText(Path.Combine(Game.ModConfigPath, file), json);
        }

        protected ItemStack Stack(string code, int size) => new ItemStack(Game.Collectibles[code], size);

        public void Dispose()
        {
            Game.Dispose();
            // The folder exists only if WriteConfig ran.
            if (Directory.Exists(Game.ModConfigPath))
            {
                Directory.Delete(Game.ModConfigPath, true);
            }
        }
    }
}
