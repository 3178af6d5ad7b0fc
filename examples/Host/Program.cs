// The start: runs the stand-in game with the five mods on both sides, acts each job's trigger once and
// prints what came back, then shuts the game down.
using System;
using Vintagestory.Host;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            var game = new StandInGame();
            Console.WriteLine($"ModConfig folder: {game.ModConfigPath}");
            game.Start();
            game.JoinPlayer("player", "controlserver");
            game.RunFor(200);
            game.Dispose();
        }
    }
}
