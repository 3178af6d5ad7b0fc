// BloodTrail's config: synced on join, saved from the ConfigLib server page, reloaded on imm.bloodtrail.
// It runs last, since it changes both config files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.Host;

namespace Host
{
    public static class ConfigJob
    {
        // The user opens the server page's second section.
        public static void Setup(StandInGame game)
        {
            // The header goes in by its translated label from the mod's lang entries, the name the
            // page draws it under.
            ImGui("OpenHeaders").Add(Lang.Get("bloodtrail:Config.Setting.Tab.DOT"));
        }

        public static void Run(StandInGame game, Player player)
        {
            int duration = Core("ConfigServer").BleedingDuration;
            string clientFile = Path.Combine(game.ModConfigPath, "BloodTrail-Client.json");
            Console.WriteLine($"BloodTrail: the client holds the server's BleedingDuration {duration}");

            // Typed maps a field's label to what the user types, so 20 is entered into the
            // Bleeding duration field before the page is drawn.
            ImGui("Typed")["Bleeding duration"] = 20;
            Console.WriteLine("BloodTrail server page:\n" + string.Join("\n", Draw(game, null)));
            // This second draw presses Save; the server file and the client's ConfigServer copy
            // are then read back to show where the 20 ended up.
            Draw(game, "Save");
            var file = JObject.Parse(File.ReadAllText(Path.Combine(game.ModConfigPath, "BloodTrail-Server.json")));
            Console.WriteLine($"BloodTrail: after Save, BloodTrail-Server.json has BleedingDuration {file["BleedingDuration"]}, the client's copy {Core("ConfigServer").BleedingDuration}");

            // The client file is replaced with only BleedTickInMS 200, then the mod manager
            // system's OnConfigFileChanged for bloodtrail is called, as imm.bloodtrail would do.
            File.WriteAllText(clientFile, """{ "BleedTickInMS": 200 }""");
            ((dynamic)System(game, "IntegratedModManagerSystem")).OnConfigFileChanged("bloodtrail");
            Console.WriteLine($"BloodTrail: after imm.bloodtrail, the client's BleedTickInMS is {Core("ConfigClient").BleedTickInMS}");
        }


        private static dynamic ImGui(string field) => AccessTools.TypeByName("ImGuiNET.ImGui").GetField(field).GetValue(null);

        private static dynamic Core(string name) => AccessTools.TypeByName("BloodTrail.Core").GetProperty(name).GetValue(null);

        /// <summary>
        /// Finds a client-side mod system by the short name of its type; First throws if none is
        /// loaded.
        /// </summary>
        private static ModSystem System(StandInGame game, string typeName) => game.Client.Loader.Systems.First(system => system.GetType().Name == typeName);

        /// <summary>
        /// Sets the named ControlButtons field to true, or Save to false when no button is named,
        /// and returns the lines ConfigLibModSystem.Draw gives for the page titled by
        /// bloodtrail:bloodtrail-server.
        /// </summary>
        private static List<string> Draw(StandInGame game, string button)
        {
            ModSystem configLib = System(game, "ConfigLibModSystem");
            object buttons = Activator.CreateInstance(configLib.GetType().Assembly.GetType("ConfigLib.ControlButtons"));
            buttons.GetType().GetField(button ?? "Save").SetValue(buttons, button != null);
            return (List<string>)configLib.GetType().GetMethod("Draw").Invoke(configLib, new[] { Lang.Get("bloodtrail:bloodtrail-server"), buttons });
        }
    }
}
