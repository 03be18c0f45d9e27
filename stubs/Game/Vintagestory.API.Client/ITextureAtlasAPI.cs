// Plain stand-in for the game's texture atlases.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface ITextureAtlasAPI
    {
        int GetRandomColor(int textureSubId, int rndIndex = -1);
        List<LoadedTexture> AtlasTextures { get; }
        Size2i Size { get; }
        TextureAtlasPosition this[AssetLocation textureLocation] { get; }
        TextureAtlasPosition UnknownTexturePosition { get; }
        bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos);
    }
}
