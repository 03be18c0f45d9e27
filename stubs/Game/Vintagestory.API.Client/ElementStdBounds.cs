// Plain stand-in for the game's standard bounds.
namespace Vintagestory.API.Client
{
    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new ElementBounds();
    }
}
