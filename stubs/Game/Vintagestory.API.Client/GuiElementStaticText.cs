// Plain stand-in for the game's GUI element that shows a static text.
namespace Vintagestory.API.Client
{
    public class GuiElementStaticText : GuiElement
    {
        readonly string text;
        public GuiElementStaticText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds) { this.text = text; }
        public override string Text => text;
    }
}
