// Plain stand-in for the game's GUI element that shows dynamic text.
namespace Vintagestory.API.Client
{
    public class GuiElementDynamicText : GuiElement
    {
        public GuiElementDynamicText(string text, CairoFont font, ElementBounds bounds) : base(text, font, bounds) { }
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false) => Text = text;
    }
}
