// Plain stand-in for the game's rich text element (its VTML is kept as the text).
namespace Vintagestory.API.Client
{
    public class GuiElementRichtext : GuiElement
    {
        string vtml;
        public CairoFont Font;
        public GuiElementRichtext(ICoreClientAPI capi, string vtmlCode, CairoFont baseFont, ElementBounds bounds) : base(capi, bounds) { vtml = vtmlCode; Font = baseFont; }
        public override string Text => vtml;
        public void BeforeCalcBounds() { }
        public void SetNewText(string vtmlCode, CairoFont baseFont) { vtml = vtmlCode; Font = baseFont; }
    }
}
