// Plain stand-in for the game's texture atlases.
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public interface ITextureAtlasAPI
    {
        List<LoadedTexture> AtlasTextures { get; }
        Vintagestory.API.MathTools.Size2i Size { get; }
        TextureAtlasPosition UnknownTexturePosition { get; }
        bool GetOrInsertTexture(Vintagestory.API.Common.AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, CreateTextureDelegate onCreate = null, float alphaTest = 0);
    }

    public delegate object CreateTextureDelegate();
}
