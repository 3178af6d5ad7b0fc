// Stand-in for the ImGuiNET calls that ConfigLib pages make: each call records what it draws, and a value
// that the host typed into a field (by the label the user sees, before "##") reaches the field once.
using System.Collections.Generic;
using System.Numerics;

namespace ImGuiNET
{
    public static class ImGui
    {
        public static readonly List<string> Drawn = new();
        public static readonly Dictionary<string, object> Typed = new();
        public static readonly HashSet<string> OpenHeaders = new();
        private static int indent;

        public static void Indent() => indent++;

        public static void Unindent() => indent--;

        /// <summary>
        /// Open state comes only from OpenHeaders; in ImGui, clicking the header toggles it.
        /// </summary>
        public static bool CollapsingHeader(string label)
        {
            Record("Header", label, OpenHeaders.Contains(label) ? "open" : "closed");
            return OpenHeaders.Contains(label);
        }

        public static bool Checkbox(string label, ref bool v) => Field(label, ref v);

        public static bool InputInt(string label, ref int v, int step, int stepFast) => Field(label, ref v);

        public static bool InputFloat(string label, ref float v, float step, float stepFast) => Field(label, ref v);

        public static bool ColorPicker4(string label, ref Vector4 col) => Field(label, ref col);

        public static void SetItemTooltip(string text) => Record("Tooltip", text, null);

        private static bool Field<T>(string label, ref T value)
        {
            string shown = label.Split("##")[0];
            bool changed = Typed.Remove(shown, out object typed);
            if (changed)
            {
                value = (T)typed;
            }
            Record(typeof(T).Name, shown, value);
            return changed;
        }

        private static void Record(string kind, string label, object value)
        {
            Drawn.Add(new string(' ', indent * 2) + $"{kind} {label}" + (value == null ? "" : $" = {value}"));
        }
    }
}
