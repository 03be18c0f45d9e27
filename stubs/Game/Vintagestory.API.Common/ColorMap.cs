// Plain stand-in for the game's climate and season tint maps of blocks.
namespace Vintagestory.API.Common
{
    public class ColorMap
    {
        public string Code;
    }
}
