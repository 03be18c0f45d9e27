// Plain stand-in for the game's texture position sources.
namespace Vintagestory.API.Client
{
    public interface ITexPositionSource
    {
        Vintagestory.API.MathTools.Size2i AtlasSize { get; }
        TextureAtlasPosition this[string textureCode] { get; }
    }
}
