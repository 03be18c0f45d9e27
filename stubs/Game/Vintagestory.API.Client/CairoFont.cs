// Plain stand-in for the game's GUI fonts.
namespace Vintagestory.API.Client
{
    public class CairoFont
    {
        public static CairoFont WhiteSmallText() => new CairoFont();
    }
}
