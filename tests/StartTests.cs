using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Xunit;

namespace Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void FiveModsLoadAndStart()
        {
            Game.Start();

            foreach (string modId in new[] { "immersivecorpsedrop", "bloodtrail", "smithingplusbugfix", "vintagetweaks", "smartbarrelshiftclick" })
            {
                Assert.True(Game.Server.ModLoader.IsModEnabled(modId), modId);
            }
            Assert.Contains(Game.LogLines, line => line.Contains("[Smart Barrel Shift Click] enabled"));
            var tryPutInto = AccessTools.Method(typeof(ItemSlot), nameof(ItemSlot.TryPutInto));
            Assert.Contains(Harmony.GetPatchInfo(tryPutInto).Prefixes, patch => patch.owner == "smartbarrelshiftclick");
        }
    }
}
