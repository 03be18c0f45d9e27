// Plain stand-in for the game's mesh data: keeps the vertex and index counts; nothing is drawn.
namespace Vintagestory.API.Client
{
    public class MeshData
    {
        public int VerticesCount, IndicesCount;
        public MeshData(int capacityVertices = 0, int capacityIndices = 0, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true) { }
        public void AddVertex(float x, float y, float z, float u, float v) => VerticesCount++;
        public void AddIndex(int index) => IndicesCount++;
    }
}
