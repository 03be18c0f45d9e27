// Plain stand-in for the game's HUD overlay helper: static form of the composer's own call.
namespace Vintagestory.API.Client
{
    public static class GuiElementGameOverlyHelper
    {
        public static GuiComposer AddGameOverlay(this GuiComposer composer, ElementBounds bounds, double[] backgroundColor = null) => composer;
    }
}
