// Plain stand-in for the game's line rectangle of rich text: position, size and text ascent.
namespace Vintagestory.API.Client
{
    public class LineRectangled
    {
        public double X, Y, Width, Height, Ascent;
        public LineRectangled(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
    }
}
