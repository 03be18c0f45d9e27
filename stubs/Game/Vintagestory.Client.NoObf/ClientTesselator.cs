// Plain stand-in for the game's tesselator: there are no shapes, so every block and item gives one unit cube's corners.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Client.NoObf
{
    public class ClientTesselator : ITesselatorAPI
    {
        static MeshData Cube() => new MeshData { xyz = { 0, 0, 0, 1, 0, 0, 1, 0, 1, 0, 0, 1, 0, 1, 0, 1, 1, 0, 1, 1, 1, 0, 1, 1 } };
        public void TesselateBlock(Block block, out MeshData modeldata) => modeldata = Cube();
        public void TesselateItem(Item item, out MeshData modeldata, ITexPositionSource texSource) => modeldata = Cube();
    }
}
