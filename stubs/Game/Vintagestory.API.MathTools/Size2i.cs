// Plain stand-in for the game's two-int size.
namespace Vintagestory.API.MathTools
{
    public class Size2i
    {
        public int Width, Height;
        public Size2i() { }
        public Size2i(int width, int height) { Width = width; Height = height; }
    }
}
