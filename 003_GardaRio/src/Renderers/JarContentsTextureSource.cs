/*
 * Texture source that ignores the requested code and resolves every code to the single configured
 * texture path. It inserts that texture into the block atlas on the first lookup and uses the
 * atlas's unknown-texture position if no position comes back.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GardaRio.Renderers
{
    // Atlas source for the contents element. Resolves every texture code to a
    // TextureAtlasPosition from the configured texture path.
    public class JarContentsTextureSource : ITexPositionSource
    {
        private readonly ICoreClientAPI capi;
        private readonly string         contentTexturePath;

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

        public JarContentsTextureSource(ICoreClientAPI capi, string contentTexturePath)
        {
            this.capi               = capi;
            this.contentTexturePath = contentTexturePath;
        }

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                // The location is rebuilt on every lookup, so each element asks the atlas for the
                // same path.
                var loc = new AssetLocation(contentTexturePath);
                capi.BlockTextureAtlas.GetOrInsertTexture(loc, out _, out var pos);
                return pos ?? capi.BlockTextureAtlas.UnknownTexturePosition;
            }
        }
    }
}
