// Plain stand-in for the game's GUI elements: bounds and, in the stand-in, the text they show.
namespace Vintagestory.API.Client
{
    public class GuiElement
    {
        public ElementBounds Bounds;
        public CairoFont Font;
        public string Text;
        public GuiElement(string text, CairoFont font, ElementBounds bounds) { Text = text; Font = font; Bounds = bounds; }
    }
}
