// The start: runs the stand-in game with the five mods on both sides, acts each job's trigger once and
// prints what came back, then shuts the game down. Each job is a class beside this file with a Setup
// (the world it needs, before the game starts) and a Run (its trigger and what came back).
using System;
using Vintagestory.API.Server;
using Vintagestory.Host;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            var game = new StandInGame();
            Console.WriteLine($"ModConfig folder: {game.ModConfigPath}");
            // Setup of each job:
            CorpseJob.Setup(game);
            BarrelJob.Setup(game);
            BleedingJob.Setup(game);
            SortJob.Setup(game);
            SmithingJob.Setup(game);
            ConfigJob.Setup(game);

            game.Start();
            Player player = game.JoinPlayer("player", Privilege.controlserver);
            game.RunFor(100);
            // Run of each job:
            CorpseJob.Run(game, player);
            BarrelJob.Run(game, player);
            BleedingJob.Run(game, player);
            SortJob.Run(game, player);
            SmithingJob.Run(game, player);
            ConfigJob.Run(game, player);

            game.Dispose();
        }
    }
}
