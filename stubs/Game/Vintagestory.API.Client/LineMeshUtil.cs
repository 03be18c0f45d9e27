// Plain stand-in for the game's line mesh helper: a unit cube's 12 edges from -1 to 1 (the colour is accepted).
namespace Vintagestory.API.Client
{
    public static class LineMeshUtil
    {
        public static MeshData GetCube(int color)
        {
            var m = new MeshData(24, 24, false, false, true, false) { xyz = new float[72] };
            int v = 0;
            for (int axis = 0; axis < 3; axis++)
                for (int a = -1; a <= 1; a += 2)
                    for (int b = -1; b <= 1; b += 2)
                        for (int end = -1; end <= 1; end += 2)
                        {
                            float[] p = axis == 0 ? new float[] { end, a, b } : axis == 1 ? new float[] { a, end, b } : new float[] { a, b, end };
                            p.CopyTo(m.xyz, v * 3);
                            m.AddIndex(v++);
                        }
            m.VerticesCount = v;
            m.SetMode(EnumDrawMode.Lines);
            return m;
        }
    }
}
