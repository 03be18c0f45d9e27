// Plain stand-in for the game's GUI element bounds: kept as given, never laid out.
namespace Vintagestory.API.Client
{
    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPaddingX, fixedPaddingY, fixedOffsetX, fixedOffsetY;
        public double absFixedX => fixedX;
        public double absFixedY => fixedY;
        public ElementSizing BothSizing { get; set; }
        public EnumDialogArea Alignment;
        public static ElementBounds Fill => new ElementBounds();
        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight) =>
            new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
        public double InnerWidth => fixedWidth;
        public double InnerHeight => fixedHeight;
        public double bgDrawX => 0;
        public double bgDrawY => 0;
        public double renderX => fixedX + fixedOffsetX;
        public double renderY => fixedY + fixedOffsetY;
        public double OuterWidth => fixedWidth + 2 * fixedPaddingX;
        public double OuterHeight => fixedHeight + 2 * fixedPaddingY;
        public static ElementBounds FixedSize(double fixedWidth, double fixedHeight) => Fixed(0, 0, fixedWidth, fixedHeight);
        /// <summary>
        /// Children are not recorded here and CalcWorldBounds does nothing, so a parent's position
        /// never reaches a child; the game's bounds link parents to children and work out absolute
        /// positions from them.
        /// </summary>
        public ElementBounds WithChildren(params ElementBounds[] bounds) => this;
        public void CalcWorldBounds() { }
        public ElementBounds WithFixedPadding(double padding) { fixedPaddingX = fixedPaddingY = padding; return this; }
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        public ElementBounds WithFixedOffset(double offx, double offy) { fixedOffsetX = offx; fixedOffsetY = offy; return this; }
        public ElementBounds WithFixedPadding(double x, double y) { fixedPaddingX = x; fixedPaddingY = y; return this; }
        public ElementBounds WithFixedSize(double width, double height) { fixedWidth = width; fixedHeight = height; return this; }
        public ElementBounds WithFixedAlignmentOffset(double x, double y) { fixedOffsetX = x; fixedOffsetY = y; return this; }
        public ElementBounds FlatCopy() => (ElementBounds)MemberwiseClone();
        public ElementBounds BelowCopy(double fixedDeltaX = 0, double fixedDeltaY = 0, double fixedDeltaWidth = 0, double fixedDeltaHeight = 0) =>
            Fixed(fixedX + fixedDeltaX, fixedY + fixedHeight + fixedDeltaY, fixedWidth + fixedDeltaWidth, fixedHeight + fixedDeltaHeight);
        public ElementBounds WithFixedX(double x) { fixedX = x; return this; }
        public ElementBounds WithFixedWidth(double width) { fixedWidth = width; return this; }
        public ElementBounds WithFixedHeight(double height) { fixedHeight = height; return this; }
        public ElementBounds WithFixedPosition(double x, double y) { fixedX = x; fixedY = y; return this; }
    }
}
