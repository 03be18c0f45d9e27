// Plain stand-in for the game's baked textures.
namespace Vintagestory.API.Common
{
    public class BakedCompositeTexture
    {
        public int TextureSubId;
        public AssetLocation BakedName;
    }
}
