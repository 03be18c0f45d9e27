// Plain stand-in for the game's text button: its label (for the host's `gui` line) and its click handler.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public class GuiElementTextButton : GuiElement
    {
        public readonly string Label;
        public readonly ActionConsumable OnClick;
        public EnumTextOrientation Orientation;
        public GuiElementTextButton(ICoreClientAPI capi, string text, CairoFont font, CairoFont hoverFont, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal) : base(capi, bounds) { Label = text; OnClick = onClick; }
        public override string Text => "[button] " + Label;
        public void SetOrientation(EnumTextOrientation orientation) => Orientation = orientation;
    }
}
