/*
 * Wraps another texture source and replaces only the "label" code with the gardario rot-label
 * texture. Every other code passes through to the wrapped source.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GardaRio.Renderers
{
    // Atlas source for the spoiled-jar label element. Resolves "label" to a
    // dedicated rot-label texture; passes all other texture codes to blockSource.
    public class JarRotTextureSource : ITexPositionSource
    {
        /// <summary>
        /// Inserted into the block atlas lazily, on the first "label" lookup in the indexer.
        /// </summary>
        private static readonly AssetLocation RotLabelLoc = new("gardario", "item/label/rot");

        private readonly ICoreClientAPI capi;
        private readonly ITexPositionSource blockSource;

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

        public JarRotTextureSource(ICoreClientAPI capi, ITexPositionSource blockSource)
        {
            this.capi        = capi;
            this.blockSource = blockSource;
        }

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                if (textureCode == "label")
                {
                    capi.BlockTextureAtlas.GetOrInsertTexture(RotLabelLoc, out _, out var pos);
                    return pos ?? capi.BlockTextureAtlas.UnknownTexturePosition;
                }
                // A null from the wrapped source becomes the unknown-texture position, so a code
                // it lacks still maps to a placeholder.
                return blockSource[textureCode] ?? capi.BlockTextureAtlas.UnknownTexturePosition;
            }
        }
    }
}
