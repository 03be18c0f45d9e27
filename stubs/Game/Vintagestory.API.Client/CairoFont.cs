// Plain stand-in for the game's GUI fonts (colour as RGBA doubles); nothing is drawn.
namespace Vintagestory.API.Client
{
    public class CairoFont
    {
        public double[] Color = { 1, 1, 1, 1 };
        public static CairoFont WhiteSmallText() => new CairoFont();
        public static CairoFont WhiteDetailText() => new CairoFont();
    }
}
