// Plain stand-in for the game's mesh data; it holds no vertices.
namespace Vintagestory.API.Client
{
    public class MeshData
    {
        public int[] Flags = new int[0];
        public int FlagsCount => Flags.Length;
        public MeshData(int capacity = 4) { }
        public void AddMeshData(MeshData data) { }
    }
}
