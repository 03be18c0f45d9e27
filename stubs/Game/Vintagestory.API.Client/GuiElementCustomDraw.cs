// Plain stand-in for the game's custom draw element: Redraw paints through the caller's delegate onto a
// real Cairo surface the size of its bounds; nothing is shown.
using Cairo;

namespace Vintagestory.API.Client
{
    public class GuiElementCustomDraw : GuiElement
    {
        public DrawDelegateWithBounds OnDraw;
        public int Redraws;
        public GuiElementCustomDraw(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }
        public override string Text => null;
        public void Redraw()
        {
            using var surface = new ImageSurface(Format.Argb32, (int)System.Math.Max(1, Bounds.fixedWidth), (int)System.Math.Max(1, Bounds.fixedHeight));
            using var ctx = new Context(surface);
            OnDraw(ctx, surface, Bounds);
            Redraws++;
        }
    }
}
