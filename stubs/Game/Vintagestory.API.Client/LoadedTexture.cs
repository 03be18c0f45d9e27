// Plain stand-in for the game's loaded textures.
namespace Vintagestory.API.Client
{
    public class LoadedTexture
    {
        public int TextureId;
    }
}
