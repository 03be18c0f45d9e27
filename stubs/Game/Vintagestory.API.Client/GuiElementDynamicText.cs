// Plain stand-in for the game's dynamic text element: keeps the last text set.
namespace Vintagestory.API.Client
{
    public class GuiElementDynamicText : GuiElement
    {
        public string Shown;
        public GuiElementDynamicText(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }
        public GuiElementDynamicText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds) { Shown = text; }
        public override string Text => Shown;
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => Shown = text;
    }
}
