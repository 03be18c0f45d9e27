// Plain stand-in for the game's composer helpers: static forms of the composer's own calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public static class GuiComposerHelpers
    {
        public static GuiComposer AddSmallButton(this GuiComposer composer, string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null) => composer.AddSmallButton(text, onClick, bounds, style, key);
        public static GuiComposer AddStaticText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null) => composer.AddStaticText(text, font, bounds, key);
        public static GuiElementScrollbar GetScrollbar(this GuiComposer composer, string key) => composer.GetScrollbar(key);
        public static GuiElementRichtext GetRichtext(this GuiComposer composer, string key) => composer.GetRichtext(key);
        public static GuiComposer AddDynamicCustomDraw(this GuiComposer composer, ElementBounds bounds, DrawDelegateWithBounds onDraw, string key = null) => composer.AddDynamicCustomDraw(bounds, onDraw, key);
        public static GuiComposer AddHoverText(this GuiComposer composer, string text, CairoFont font, int width, ElementBounds bounds, string key = null) => composer.AddHoverText(text, font, width, bounds, key);
    }
}
