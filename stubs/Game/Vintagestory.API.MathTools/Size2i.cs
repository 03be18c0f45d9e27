// Plain stand-in for the game's integer sizes.
namespace Vintagestory.API.MathTools
{
    public class Size2i
    {
        public int Width, Height;
    }
}
