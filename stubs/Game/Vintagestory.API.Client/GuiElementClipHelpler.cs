// Plain stand-in for the game's clip helpers: a clipped region of a composer (nothing is drawn, so nothing is cut).
namespace Vintagestory.API.Client
{
    public static class GuiElementClipHelpler
    {
        public static GuiComposer BeginClip(this GuiComposer composer, ElementBounds clipBounds) => composer.BeginClip(clipBounds);
        public static GuiComposer EndClip(this GuiComposer composer) => composer.EndClip();
    }
}
