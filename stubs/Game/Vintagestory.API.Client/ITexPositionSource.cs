// Plain stand-in for the game's texture sources used when tesselating.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface ITexPositionSource
    {
        Size2i AtlasSize { get; }
        TextureAtlasPosition this[string textureCode] { get; }
    }
}
