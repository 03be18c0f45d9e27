// Plain stand-in for the game's icon painter: accepts the call and paints nothing.
using Cairo;

namespace Vintagestory.API.Client
{
    public class IconUtil
    {
        public System.Collections.Generic.Dictionary<string, System.Action<Context, int, int, float, float, double[]>> CustomIcons = new();
        public LoadedTexture GenTexture(int width, int height, System.Action<Context, ImageSurface> onDraw)
        {
            using var surface = new ImageSurface(Format.Argb32, width, height);
            using var ctx = new Context(surface);
            onDraw(ctx, surface);
            // Whatever onDraw draws is thrown away and id 1 is returned; the game uploads the
            // drawing as a texture.
            return new LoadedTexture(null, 1, width, height);
        }
        public void DrawVSGear(Context ctx, ImageSurface surface, double x, double y, double width, double height, double[] color) { }
        public void DrawFlame(Context ctx, double x = 0, bool preserve = false, bool defaultPattern = true) { }
    }
}
