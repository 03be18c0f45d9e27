// Plain stand-in for the game's mesh data: vertices (position, uv, colour, flags) and indices kept in lists.
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public class MeshData
    {
        public readonly List<float> Xyz = new();
        public readonly List<float> Uv = new();
        public readonly List<int> Colors = new();
        public readonly List<int> Flags = new();
        public readonly List<int> Indices = new();

        public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true) { }

        public int VerticesCount => Xyz.Count / 3;

        public void AddVertexWithFlags(float x, float y, float z, float u, float v, int color, int flags)
        {
            Xyz.AddRange(new[] { x, y, z });
            Uv.AddRange(new[] { u, v });
            Colors.Add(color);
            Flags.Add(flags);
        }

        public void AddIndex(int index) => Indices.Add(index);
    }
}
