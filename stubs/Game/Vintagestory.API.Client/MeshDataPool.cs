// Plain stand-in for the game's chunk mesh pool: the index ranges drawn, one per visible mesh.
using System.Collections.Generic;
namespace Vintagestory.API.Client
{
    public class MeshDataPool
    {
        private List<ModelDataPoolLocation> poolLocations = new List<ModelDataPoolLocation>();
        public int[] indicesStartsByte = new int[512], indicesSizes = new int[256];
        public int indicesGroupsCount, RenderedTriangles, AllocatedTris;
        public void SetFullyVisible()
        {
            indicesGroupsCount = 0;
            foreach (var loc in poolLocations)
            {
                if (indicesGroupsCount >= indicesSizes.Length) break;
                indicesStartsByte[indicesGroupsCount * 2] = loc.IndicesStart * sizeof(uint);
                indicesSizes[indicesGroupsCount++] = loc.IndicesEnd - loc.IndicesStart;
            }
        }
    }
}
