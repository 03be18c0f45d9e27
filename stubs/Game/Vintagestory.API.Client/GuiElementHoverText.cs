// Plain stand-in for the game's GUI element that shows a text when hovered.
namespace Vintagestory.API.Client
{
    public class GuiElementHoverText : GuiElement
    {
        string text;
        public GuiElementHoverText(ICoreClientAPI capi, string text, CairoFont font, int maxWidth, ElementBounds bounds) : base(capi, bounds) { this.text = text; }
        public override string Text => "[hover] " + text;
        public void SetNewText(string text) => this.text = text;
    }
}
