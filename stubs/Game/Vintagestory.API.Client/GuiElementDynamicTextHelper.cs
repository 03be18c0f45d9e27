// Plain stand-in for the game's dynamic text helpers called in static form.
namespace Vintagestory.API.Client
{
    public static class GuiElementDynamicTextHelper
    {
        public static GuiComposer AddDynamicText(GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null) => composer.AddDynamicText(text, font, bounds, key);
        public static GuiElementDynamicText GetDynamicText(GuiComposer composer, string key) => composer.GetDynamicText(key);
    }
}
