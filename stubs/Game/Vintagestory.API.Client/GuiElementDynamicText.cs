// Plain stand-in for the game's GUI element that shows a text that can change.
namespace Vintagestory.API.Client
{
    public class GuiElementDynamicText : GuiElement
    {
        string text;
        public GuiElementDynamicText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds) { this.text = text; }
        public override string Text => text;
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false) => this.text = text;
    }
}
