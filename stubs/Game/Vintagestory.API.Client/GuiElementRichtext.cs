// Plain stand-in for the game's rich text element (its VTML is kept as the text).
namespace Vintagestory.API.Client
{
    public class GuiElementRichtext : GuiElement
    {
        public GuiElementRichtext(string vtmlCode, CairoFont font, ElementBounds bounds) : base(vtmlCode, font, bounds) { }
        public void SetNewText(string vtmlCode, CairoFont baseFont) { Text = vtmlCode; Font = baseFont; }
    }
}
