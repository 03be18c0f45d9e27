// Plain stand-in for the game's font description (colour as RGBA doubles); nothing is drawn.
namespace Vintagestory.API.Client
{
    public class CairoFont
    {
        public double[] Color = { 1, 1, 1, 1 };
        public double UnscaledFontsize = 14;
        public static CairoFont WhiteDetailText() => new CairoFont();
    }
}
