// Plain stand-in for the game's dynamic text helpers: static forms of the composer's own calls.
namespace Vintagestory.API.Client
{
    public static class GuiElementDynamicTextHelper
    {
        public static GuiComposer AddDynamicText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null) => composer.AddDynamicText(text, font, bounds, key);
        public static GuiElementDynamicText GetDynamicText(this GuiComposer composer, string key) => composer.GetDynamicText(key);
    }
}
