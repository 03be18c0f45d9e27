// Plain stand-in for the game's HUD overlay background helper called in static form.
namespace Vintagestory.API.Client
{
    public static class GuiElementGameOverlyHelper
    {
        public static GuiComposer AddGameOverlay(GuiComposer composer, ElementBounds bounds, double[] backgroundColor = null) => composer.AddGameOverlay(bounds, backgroundColor);
    }
}
