// Plain stand-in for the game's texture atlas positions.
namespace Vintagestory.API.Client
{
    public class TextureAtlasPosition
    {
        public int atlasTextureId;
        public float x1, y1, x2, y2;
    }
}
