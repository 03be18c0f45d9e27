// Plain stand-in for the game's GUI elements.
namespace Vintagestory.API.Client
{
    public abstract class GuiElement
    {
        protected ICoreClientAPI api;
        public ElementBounds Bounds;
        protected GuiElement(ICoreClientAPI capi, ElementBounds bounds) { api = capi; Bounds = bounds; }
        /// <summary>What the element shows, for the host's `gui` line.</summary>
        public virtual string Text => "";
        public virtual void ComposeElements(Cairo.Context ctx, Cairo.ImageSurface surface) { }
        public static double scaled(double value) => value * Vintagestory.API.Config.RuntimeEnv.GUIScale;
        public static void RoundRectangle(Cairo.Context ctx, double x, double y, double width, double height, double radius)
        {
            ctx.NewPath(); ctx.Rectangle(x, y, width, height); ctx.ClosePath();
        }
    }
}
