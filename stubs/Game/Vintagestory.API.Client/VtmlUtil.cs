// Plain stand-in for the game's VTML helpers: colours as "#rrggbb".
using System;
using System.Linq;

namespace Vintagestory.API.Client
{
    public static class VtmlUtil
    {
        public static string toHexColor(double[] color) =>
            "#" + string.Concat(new[] { color[0], color[1], color[2] }.Select(c => ((int)Math.Round(c * 255)).ToString("x2")));
    }
}
