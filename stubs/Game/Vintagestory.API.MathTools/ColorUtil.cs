// Plain stand-in for the game's colour helpers.
namespace Vintagestory.API.MathTools
{
    public static class ColorUtil
    {
        public static int ColorFromRgba(int r, int g, int b, int a) => (a << 24) | (b << 16) | (g << 8) | r;
    }
}
