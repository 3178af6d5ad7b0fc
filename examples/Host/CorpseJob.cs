/*
 * Defines raw meat and medium hide items and a wolf type with 10 health, dead decay and
 * harvestable drops on the server, and only harvestable on the client. Run kills a wolf 2 blocks
 * from the player, marks it harvested by that player and interacts with it through both copies. It
 * then prints the item entities lying in the server world and whether the corpse is still loaded.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Vintagestory.Host;

namespace Host
{
    /// <summary>ImmersiveCorpseDrop: the player kills and harvests a wolf, then interacts with the corpse from 2 blocks away.</summary>
    public static class CorpseJob
    {
        public static void Setup(StandInGame game)
        {
            game.AddItem("game:redmeat-raw");
            game.AddItem("game:hide-raw-medium");
            game.AddEntityType("game:entities/land/wolf.json", """
                { "code": "wolf",
                  "server": { "behaviors": [ { "code": "health", "maxhealth": 10 }, { "code": "deaddecay" },
                    { "code": "harvestable", "drops": [ { "code": "game:redmeat-raw", "quantity": 2 }, { "code": "game:hide-raw-medium", "quantity": 1 } ] } ] },
                  "client": { "behaviors": [ { "code": "harvestable" } ] } }
                """);
        }

        public static void Run(StandInGame game, Player player)
        {
            EntityAgent wolf = game.SpawnEntity("game:wolf", 2, 0, 0);
            wolf.Die(new DamageSource { Source = EnumDamageSource.Player, SourceEntity = player.Entity });
            wolf.GetBehavior<EntityBehaviorHarvestable>().SetHarvested(player);
            game.Interact(player, wolf);
            var drops = game.Server.GameWorld.LoadedEntities.Values.OfType<EntityItem>().Select(drop => $"{drop.Itemstack} at {drop.Pos.XYZ}");
            Console.WriteLine($"Corpse: lying in the world: {string.Join(", ", drops)}; corpse still there: {game.Server.GameWorld.LoadedEntities.ContainsKey(wolf.EntityId)}");
        }
    }
}
