using System;
using System.IO;
using Vintagestory.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh stand-in game per test, with its own ModConfig folder, shut down after the test.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly StandInGame Game = new StandInGame();

        public void Dispose()
        {
            Game.Dispose();
            if (Directory.Exists(Game.ModConfigPath))
            {
                Directory.Delete(Game.ModConfigPath, true);
            }
        }
    }
}
