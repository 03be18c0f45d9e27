// Plain stand-in for the game's element bounds: fixed position and size, no parent layout.
namespace Vintagestory.API.Client
{
    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight;
        public double absFixedX => fixedX;
        public double absFixedY => fixedY;
        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight) =>
            new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
        public ElementBounds FlatCopy() => (ElementBounds)MemberwiseClone();
        public ElementBounds BelowCopy(double fixedDeltaX = 0, double fixedDeltaY = 0, double fixedDeltaWidth = 0, double fixedDeltaHeight = 0) =>
            Fixed(fixedX + fixedDeltaX, fixedY + fixedHeight + fixedDeltaY, fixedWidth + fixedDeltaWidth, fixedHeight + fixedDeltaHeight);
        public ElementBounds WithFixedX(double x) { fixedX = x; return this; }
        public ElementBounds WithFixedWidth(double width) { fixedWidth = width; return this; }
        public ElementBounds WithFixedHeight(double height) { fixedHeight = height; return this; }
        public ElementBounds WithFixedPosition(double x, double y) { fixedX = x; fixedY = y; return this; }
    }
}
