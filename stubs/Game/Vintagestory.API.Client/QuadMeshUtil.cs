// Plain stand-in for the game's quad mesh helper.
namespace Vintagestory.API.Client
{
    public static class QuadMeshUtil
    {
        public static MeshData GetQuad()
        {
            var m = new MeshData(4, 6);
            for (int i = 0; i < 4; i++) m.AddVertex(i % 2, i / 2, 0, i % 2, i / 2);
            foreach (var i in new[] { 0, 1, 3, 0, 3, 2 }) m.AddIndex(i);
            return m;
        }
    }
}
