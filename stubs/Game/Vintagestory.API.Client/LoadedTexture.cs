// Plain stand-in for the game's loaded textures.
namespace Vintagestory.API.Client
{
    public class LoadedTexture
    {
        public int TextureId, Width, Height;
        public LoadedTexture() { }
        public LoadedTexture(ICoreClientAPI capi) { }
        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height) { TextureId = textureId; Width = width; Height = height; }
        /// <summary>
        /// Only zeroes the id; the game also frees the GL texture.
        /// </summary>
        public void Dispose() => TextureId = 0;
    }
}
