// Plain stand-in for the game's rich text components: bounds per line, laid out along a flow path and
// drawn on a Cairo context.
using Cairo;

namespace Vintagestory.API.Client
{
    public abstract class RichTextComponentBase
    {
        protected ICoreClientAPI api;
        public LineRectangled[] BoundsPerLine;
        protected RichTextComponentBase(ICoreClientAPI api) { this.api = api; }
        public virtual EnumCalcBoundsResult CalcBounds(TextFlowPath[] flowPath, double currentLineHeight, double offsetX, double lineY, out double nextOffsetX)
        {
            nextOffsetX = offsetX;
            return EnumCalcBoundsResult.Continue;
        }
        public virtual void ComposeElements(Context ctx, ImageSurface surface) { }
        protected TextFlowPath GetCurrentFlowPathSection(TextFlowPath[] flowPath, double posY)
        {
            foreach (var p in flowPath ?? new TextFlowPath[0]) if (p.Y1 <= posY && p.Y2 >= posY) return p;
            return null;
        }
    }
}
