// Plain stand-in for the game's element bounds: fixed position and size.
namespace Vintagestory.API.Client
{
    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedOffsetX, fixedOffsetY, fixedPaddingX, fixedPaddingY;
        public EnumDialogArea Alignment;
        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight) =>
            new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        public ElementBounds WithFixedOffset(double offx, double offy) { fixedOffsetX = offx; fixedOffsetY = offy; return this; }
        public ElementBounds WithFixedPadding(double x, double y) { fixedPaddingX = x; fixedPaddingY = y; return this; }
        public ElementBounds WithFixedSize(double width, double height) { fixedWidth = width; fixedHeight = height; return this; }
    }
}
