// Plain stand-in for the game's standard GUI bounds.
namespace Vintagestory.API.Client
{
    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new ElementBounds { BothSizing = ElementSizing.FitToChildren };
        public static ElementBounds Slider(double x, double y, double width) => ElementBounds.Fixed(x, y, width, 20);
    }
}
