// Plain stand-in for the game's custom draw callback.
using Cairo;

namespace Vintagestory.API.Client
{
    public delegate void DrawDelegateWithBounds(Context ctx, ImageSurface surface, ElementBounds currentBounds);
}
