// Plain stand-in for the game's texture atlas.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Client
{
    public interface ITextureAtlasAPI
    {
        Size2i Size { get; }
        TextureAtlasPosition UnknownTexturePosition { get; }
        bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, CreateTextureDelegate onCreate = null, float alphaTest = 0);
    }
    public delegate object CreateTextureDelegate();
}
