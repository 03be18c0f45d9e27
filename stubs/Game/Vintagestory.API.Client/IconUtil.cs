// Plain stand-in for the game's icon painter: accepts the call and paints nothing.
using Cairo;

namespace Vintagestory.API.Client
{
    public class IconUtil
    {
        public System.Collections.Generic.Dictionary<string, System.Action<Context, int, int, float, float, double[]>> CustomIcons = new();
        public void DrawFlame(Context ctx, double x = 0, bool preserve = false, bool defaultPattern = true) { }
    }
}
