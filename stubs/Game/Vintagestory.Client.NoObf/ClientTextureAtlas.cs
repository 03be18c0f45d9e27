// Plain stand-in for the game's block texture atlas: every texture sits at one position.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf
{
    public class ClientTextureAtlas : ITextureAtlasAPI
    {
        public Size2i Size { get; } = new Size2i(4096, 4096);
        public TextureAtlasPosition UnknownTexturePosition { get; } = new TextureAtlasPosition();
        public TextureAtlasPosition this[AssetLocation textureLocation] => UnknownTexturePosition;
        public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos) { textureSubId = 0; texPos = UnknownTexturePosition; return true; }
    }
}
