// Stand-in for the ConfigLib mod: mods register config pages that it draws with ImGui, with Save, Restore
// and Defaults buttons. The host draws a page with the buttons it presses.
using System;
using System.Collections.Generic;
using ImGuiNET;
using Vintagestory.API.Common;

namespace ConfigLib
{
    public class ControlButtons
    {
        public bool Save;
        public bool Restore;
        public bool Defaults;
    }

    public class ConfigLibModSystem : ModSystem
    {
        private readonly Dictionary<string, Action<string, ControlButtons>> pages = new();

        public void RegisterCustomConfig(string domain, Action<string, ControlButtons> drawDelegate) => pages[domain] = drawDelegate;

        /// <summary>Draws one frame of a registered page, with the given buttons pressed; answers what was drawn.</summary>
        public List<string> Draw(string domain, ControlButtons buttons = null)
        {
            ImGui.Drawn.Clear();
            pages[domain](domain, buttons ?? new ControlButtons());
            return new List<string>(ImGui.Drawn);
        }
    }
}
