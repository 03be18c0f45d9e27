// Plain stand-in for the game's GUI element that shows static text.
namespace Vintagestory.API.Client
{
    public class GuiElementStaticText : GuiElement
    {
        public GuiElementStaticText(string text, CairoFont font, ElementBounds bounds) : base(text, font, bounds) { }
    }
}
