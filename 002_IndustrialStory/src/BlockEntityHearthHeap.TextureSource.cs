/*
 * Supplies block-atlas positions for drawing a hearth heap's display item. Each texture code is
 * looked up in the item's or block's own texture map, then in that map's "all" entry, then in the
 * shape's texture map, and otherwise used directly as an asset path. The chosen location is read
 * from the block atlas and inserted into it when absent. The atlas's unknown-texture position is
 * returned when even that yields nothing.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory;

public partial class BlockEntityHearthHeap
{
    /// <summary>
    /// Resolves texture codes of a display item against the block texture atlas, falling back to the
    /// "all" texture, the shape's own textures and finally the code itself.
    /// </summary>
    private sealed class DisplayItemTextureSource : ITexPositionSource
    {
        private readonly ICoreClientAPI capi;
        private readonly CollectibleObject obj;
        private readonly Shape shape;

        public DisplayItemTextureSource(ICoreClientAPI capi, CollectibleObject obj, Shape shape)
        {
            this.capi = capi;
            this.obj = obj;
            this.shape = shape;
        }

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                var textures = (obj as Item)?.Textures ?? (obj as Block)?.Textures;
                AssetLocation baked = null;
                if (textures != null && textures.TryGetValue(textureCode, out var local)) baked = local.Baked?.BakedName;
                if (baked == null && textures != null && textures.TryGetValue("all", out var all)) baked = all.Baked?.BakedName;
                if (baked == null) shape?.Textures?.TryGetValue(textureCode, out baked);
                if (baked == null) baked = new AssetLocation(textureCode);
                var pos = capi.BlockTextureAtlas[baked];
                // On a miss the texture is added to the block atlas on first request rather than
                // being shown as unknown straight away.
                if (pos == null) { capi.BlockTextureAtlas.GetOrInsertTexture(baked, out _, out pos); }
                return pos ?? capi.BlockTextureAtlas.UnknownTexturePosition;
            }
        }
    }
}
