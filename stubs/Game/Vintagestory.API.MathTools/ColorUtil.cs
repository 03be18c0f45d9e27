// Plain stand-in for the game's colour helpers.
namespace Vintagestory.API.MathTools
{
    public static class ColorUtil
    {
        public static readonly Vec4f WhiteArgbVec = new Vec4f(1, 1, 1, 1);
        public static int ColorFromRgba(int r, int g, int b, int a) => r | (g << 8) | (b << 16) | (a << 24);
    }
}
