// Plain stand-in for the game's colour helpers: colours packed as ints.
namespace Vintagestory.API.MathTools
{
    public static class ColorUtil
    {
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (r << 16) | (g << 8) | b;
        public static int ColorFromRgba(int r, int g, int b, int a) => (a << 24) | (b << 16) | (g << 8) | r;
    }
}
