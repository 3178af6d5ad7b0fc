using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.Host;
using Xunit;

namespace Tests
{
    public class BloodTrailConfigTests : GameTest
    {
        private static Type ImGui => AccessTools.TypeByName("ImGuiNET.ImGui");
        /// <summary>
        /// Both fields are static and are read with a null instance. A test puts a value under a
        /// widget's label in Typed and expects the next Draw to show that value.
        /// </summary>
        private static IDictionary<string, object> Typed => (IDictionary<string, object>)ImGui.GetField("Typed").GetValue(null);
        private static ISet<string> OpenHeaders => (ISet<string>)ImGui.GetField("OpenHeaders").GetValue(null);

        public BloodTrailConfigTests()
        {
            // These collections are static, so they outlive each test instance; clearing them here
            // keeps entries from one test out of the next.
            Typed.Clear();
            OpenHeaders.Clear();
        }

        /// <summary>
        /// Reads a static property of the mod's Core class by name. Returning dynamic lets the
        /// tests read and set members such as BleedingDuration without referencing the mod's types.
        /// </summary>
        private static dynamic Core(string name) => AccessTools.TypeByName("BloodTrail.Core").GetProperty(name).GetValue(null);

        /// <summary>
        /// First throws when no loaded system has that type name.
        /// </summary>
        private static ModSystem System(CoreApi api, string typeName) => api.Loader.Systems.First(system => system.GetType().Name == typeName);

        /// <summary>One frame of a BloodTrail page in the client's ConfigLib, with the named button pressed.</summary>
        private List<string> Draw(string page, string button = null)
        {
            ModSystem configLib = System(Game.Client, "ConfigLibModSystem");
            object buttons = Activator.CreateInstance(configLib.GetType().Assembly.GetType("ConfigLib.ControlButtons"));
            // With no button named, the Save field is set to false, so the frame is drawn with no
            // button pressed. Otherwise the named field is set to true.
            buttons.GetType().GetField(button ?? "Save").SetValue(buttons, button != null);
            // The page is passed as the translated text of its key, and the returned lines are the
            // frame's output that the tests search.
            return (List<string>)configLib.GetType().GetMethod("Draw").Invoke(configLib, new[] { Lang.Get("bloodtrail:" + page), buttons });
        }

        /// <summary>
        /// Reads an integer setting straight from the saved JSON file, so a test sees what was
        /// written to disk rather than the in-memory config.
        /// </summary>
        private int FileValue(string file, string key) => JObject.Parse(File.ReadAllText(Path.Combine(Game.ModConfigPath, file)))[key].Value<int>();

        [Fact]
        public void JoiningPlayerGetsTheServerConfig()
        {
            WriteConfig("BloodTrail-Server.json", """{ "BleedingDuration": 42 }""");
            Game.Start();
            object serverConfig = Core("ConfigServer");

            Game.JoinPlayer("player", Privilege.controlserver);

            // The join must replace the ConfigServer object loaded at start. Both the new object
            // and OriginalConfigServer must carry the 42 from the file.
            Assert.NotSame(serverConfig, Core("ConfigServer"));
            Assert.Equal(42, Core("ConfigServer").BleedingDuration);
            Assert.Equal(42, Core("OriginalConfigServer").BleedingDuration);
        }

        [Fact]
        public void SavingTheServerPageWritesTheFileAndReachesTheClient()
        {
            Game.Start();
            Game.JoinPlayer("player", Privilege.controlserver);

            Typed["Bleeding duration"] = 20;
            // A frame without a button already shows the typed 20. The following Save frame must
            // then put 20 in the file and in both server configs.
            Assert.Contains("  Int32 Bleeding duration = 20", Draw("bloodtrail-server"));
            Draw("bloodtrail-server", "Save");

            Assert.Equal(20, FileValue("BloodTrail-Server.json", "BleedingDuration"));
            Assert.Equal(20, Core("ConfigServer").BleedingDuration);
            Assert.Equal(20, Core("OriginalConfigServer").BleedingDuration);
        }

        [Fact]
        public void SaveWithoutControlserverIsRefusedAndRestoreGoesBack()
        {
            Game.Start();
            Game.JoinPlayer("guest");

            Typed["Bleeding duration"] = 20;
            Draw("bloodtrail-server");
            Draw("bloodtrail-server", "Save");

            // The refusal reaches the player as exactly one chat line, and that line must be
            // translated text, not the raw key.
            Assert.Equal(Lang.Get("bloodtrail:missing-permission"), Assert.Single(Game.Player.ChatLines));
            Assert.DoesNotContain("missing-permission", Game.Player.ChatLines[0]);
            // After the refused save the file holds 13. Restore brings the in-memory duration back
            // to 13, and Defaults turns 99 into 13, so 13 is also the default.
            Assert.Equal(13, FileValue("BloodTrail-Server.json", "BleedingDuration"));
            Draw("bloodtrail-server", "Restore");
            Assert.Equal(13, Core("ConfigServer").BleedingDuration);
            Core("ConfigServer").BleedingDuration = 99;
            Draw("bloodtrail-server", "Defaults");
            Assert.Equal(13, Core("ConfigServer").BleedingDuration);
        }

        [Fact]
        public void ClientPageSavesRestoresAndPutsTheDefaultsBack()
        {
            Game.Start();
            Game.JoinPlayer("guest");

            Core("ConfigClient").BleedTickInMS = 200;
            // A guest with no privilege may save the client page, unlike the server page. The
            // final check shows that 80 is the client tick's default.
            Draw("bloodtrail-client", "Save");
            Assert.Equal(200, FileValue("BloodTrail-Client.json", "BleedTickInMS"));
            Core("ConfigClient").BleedTickInMS = 99;
            Draw("bloodtrail-client", "Restore");
            Assert.Equal(200, Core("ConfigClient").BleedTickInMS);
            Draw("bloodtrail-client", "Defaults");
            Assert.Equal(80, Core("ConfigClient").BleedTickInMS);
        }

        [Theory]
        [InlineData("bloodtrail-server", "Bleeding duration", -5, "Int32 Bleeding duration = 1")]
        [InlineData("bloodtrail-server", "Bleed damage interval", 0f, "Single Bleed damage interval = 0.1")]
        [InlineData("bloodtrail-client", "Blood spread", -1f, "Single Blood spread = 0")]
        public void PagesDrawEverySettingTranslatedAndRaiseNumbersToTheirMinimum(string page, string label, object typed, string raised)
        {
            Game.Start();
            Game.JoinPlayer("player", Privilege.controlserver);
            foreach (string tab in new[] { "DOT", "Duration", "Amount", "Size", "Extra" })
            {
                OpenHeaders.Add(Lang.Get("bloodtrail:Config.Setting.Tab." + tab));
            }

            Typed[label] = typed;
            Draw(page);
            // Only the second of the two frames is checked, so the raised number must still show
            // on the frame after the one that got the typed value.
            List<string> lines = Draw(page);

            // Worked cases: a typed -5 for Bleeding duration must show as 1, and a typed 0 for
            // Bleed damage interval as 0.1. Trim removes the indent that lines carry, such as the
            // two spaces before Int32 in the save test.
            Assert.Contains(lines, line => line.Trim() == raised);
            Assert.DoesNotContain(lines, line => line.Contains("bloodtrail:") || line.Contains("Config."));
            // The number of value lines that are not headers must equal the number of tooltip
            // lines, so each setting is expected to draw one tooltip.
            Assert.Equal(lines.Count(line => line.Contains(" = ") && !line.Contains("Header")), lines.Count(line => line.Contains("Tooltip")));
        }

        [Fact]
        public void ImmEventReloadsTheConfigFiles()
        {
            Game.Start();
            Game.JoinPlayer("player", Privilege.controlserver);
            ModSystem immClient = System(Game.Client, "IntegratedModManagerSystem");
            ModSystem immServer = System(Game.Server, "IntegratedModManagerSystem");

            WriteConfig("BloodTrail-Client.json", """{ "BleedTickInMS": 200 }""");
            ((dynamic)immClient).OnConfigFileChanged("bloodtrail");
            Assert.Equal(200, Core("ConfigClient").BleedTickInMS);

            WriteConfig("BloodTrail-Server.json", """{ "BleedingDuration": 30 }""");
            object before = Core("ConfigServer");
            ((dynamic)immServer).OnConfigFileChanged("bloodtrail");
            Assert.NotSame(before, Core("ConfigServer"));
            Assert.Equal(30, Core("OriginalConfigServer").BleedingDuration);

            // After Dispose the handler must no longer reload: the 300 now in the file is ignored
            // and the client config keeps 200.
            Game.Dispose();
            WriteConfig("BloodTrail-Client.json", """{ "BleedTickInMS": 300 }""");
            ((dynamic)immClient).OnConfigFileChanged("bloodtrail");
            Assert.Equal(200, Core("ConfigClient").BleedTickInMS);
        }
    }
}
