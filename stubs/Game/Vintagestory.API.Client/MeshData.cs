// Plain stand-in for the game's mesh data: keeps the vertex and index counts; nothing is drawn.
// Vertex positions (xyz) can be moved and scaled.
using System.Collections.Generic;
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Client
{
    public class MeshData
    {
        public int VerticesCount, IndicesCount;
        public int[] Flags = new int[0];
        public int FlagsCount => Flags.Length;
        /// <summary>
        /// Only the two counts are summed; the game also appends the other mesh's vertex and index
        /// data.
        /// </summary>
        public void AddMeshData(MeshData data) { VerticesCount += data.VerticesCount; IndicesCount += data.IndicesCount; }
        public MeshData(int capacityVertices = 0, int capacityIndices = 0, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true) { }
        /// <summary>
        /// Only the count goes up; the game also stores the position and UV.
        /// </summary>
        public void AddVertex(float x, float y, float z, float u, float v) => VerticesCount++;
        public void AddVertexWithFlags(float x, float y, float z, float u, float v, int color, int flags) => VerticesCount++;
        public void AddIndex(int index) => IndicesCount++;
        public float[] xyz = new float[0];
        public byte[] Rgba = new byte[0];
        public int GetVerticesCount() => VerticesCount;
        public int XyzCount => VerticesCount * 3;
        public int RgbaCount => VerticesCount * 4;
        public EnumDrawMode Mode;
        public void SetMode(EnumDrawMode mode) => Mode = mode;
        /// <summary>Rotation about an origin is accepted; the stand-in keeps the vertices where they are.</summary>
        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ) => this;
        public MeshData Translate(float x, float y, float z)
        {
            for (int i = 0; i + 2 < xyz.Length; i += 3) { xyz[i] += x; xyz[i + 1] += y; xyz[i + 2] += z; }
            return this;
        }
        public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ)
        {
            for (int i = 0; i + 2 < xyz.Length; i += 3)
            {
                xyz[i] = origin.X + (xyz[i] - origin.X) * scaleX;
                xyz[i + 1] = origin.Y + (xyz[i + 1] - origin.Y) * scaleY;
                xyz[i + 2] = origin.Z + (xyz[i + 2] - origin.Z) * scaleZ;
            }
            return this;
        }
    }
}
