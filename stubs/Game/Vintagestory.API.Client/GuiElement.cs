// Plain stand-in for the game's GUI elements: a bounded element with an optional text.
namespace Vintagestory.API.Client
{
    public class GuiElement
    {
        public ElementBounds Bounds;
        public virtual string Text { get; set; }
    }
}
