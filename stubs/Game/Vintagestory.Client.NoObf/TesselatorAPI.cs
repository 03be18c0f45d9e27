// Plain stand-in for the client's tesselator and block texture atlas: meshes are empty, textures unknown.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
namespace Vintagestory.Client.NoObf
{
    public class TesselatorAPI : ITesselatorAPI, ITextureAtlasAPI, ITexPositionSource
    {
        public void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null) => modeldata = new MeshData();
        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null) => modeldata = new MeshData();
        public ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false) => this;
        public Size2i Size { get; } = new Size2i();
        public Size2i AtlasSize => Size;
        public TextureAtlasPosition UnknownTexturePosition { get; } = new TextureAtlasPosition();
        public TextureAtlasPosition this[string textureCode] => UnknownTexturePosition;
        public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, CreateTextureDelegate onCreate = null, float alphaTest = 0) { textureSubId = 0; texPos = UnknownTexturePosition; return true; }
    }
}
