// Plain stand-in for the game's VTML helpers: colours as "#rrggbb" and the registered tag converters.
using System;
using System.Linq;

namespace Vintagestory.API.Client
{
    public static class VtmlUtil
    {
        public static readonly System.Collections.Generic.Dictionary<string, Tag2RichTextDelegate> TagConverters = new System.Collections.Generic.Dictionary<string, Tag2RichTextDelegate>();
        public static bool parseHexColor(string hex, out double[] color)
        {
            color = null;
            hex = hex?.TrimStart('#');
            if (hex == null || (hex.Length != 6 && hex.Length != 8) || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out _)) return false;
            color = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToInt32(hex.Substring(i * 2, 2), 16) / 255.0).Concat(hex.Length == 6 ? new[] { 1.0 } : new double[0]).ToArray();
            return true;
        }
        public static string toHexColor(double[] color) =>
            "#" + string.Concat(new[] { color[0], color[1], color[2] }.Select(c => ((int)Math.Round(c * 255)).ToString("x2")));
    }
}
