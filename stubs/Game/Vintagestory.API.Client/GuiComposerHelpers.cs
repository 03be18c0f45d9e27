// Plain stand-in for the game's GUI composer helpers called in static form; they add to the composer.
namespace Vintagestory.API.Client
{
    public static class GuiComposerHelpers
    {
        public static GuiComposer AddStaticText(GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null) => composer.AddStaticText(text, font, bounds, key);
        public static GuiComposer AddSmallButton(GuiComposer composer, string text, Vintagestory.API.Common.ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null) => composer.AddSmallButton(text, onClick, bounds, style, key);
        public static GuiComposer AddDynamicCustomDraw(GuiComposer composer, ElementBounds bounds, DrawDelegateWithBounds onDraw, string key = null) => composer.AddDynamicCustomDraw(bounds, onDraw, key);
        public static GuiComposer AddHoverText(GuiComposer composer, string text, CairoFont font, int width, ElementBounds bounds, string key = null) => composer.AddHoverText(text, font, width, bounds, key);
    }
}
