// Plain stand-in for the game's GUI element bounds: kept as given, never laid out.
namespace Vintagestory.API.Client
{
    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPaddingX, fixedPaddingY, fixedOffsetX, fixedOffsetY;
        public ElementSizing BothSizing { get; set; }
        public EnumDialogArea Alignment;
        public static ElementBounds Fill => new ElementBounds();
        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight) =>
            new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
        public ElementBounds WithFixedPadding(double padding) { fixedPaddingX = fixedPaddingY = padding; return this; }
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        public ElementBounds WithFixedAlignmentOffset(double x, double y) { fixedOffsetX = x; fixedOffsetY = y; return this; }
    }
}
