/*
 * Turns the solid blocks inside a hull's bounds into face lists, per-block neighbour masks and
 * per-column tops. Build first collects solid cells as packed local keys, then checks each cell's
 * six neighbours against that set to fill all three outputs.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Walks a mini-dimension's hull bounds (local array coordinates, as the physics behaviour computes
    /// them) and builds the <see cref="HullSurfaceResult"/> that collision, buoyancy, rooms and fluid
    /// displacement read.
    /// </summary>
    public static class HullSurfaceIntegrator
    {
        private const long Mask = 0x1FFFFF;

        /// <summary>Packs signed local coordinates into one key, 21 bits per axis.</summary>
        public static long PackKey(int x, int y, int z)
            => ((x & Mask) << 42) | ((y & Mask) << 21) | (z & Mask);

        /// <summary>
        /// Reverses PackKey. SignExtend treats bit 20 as the sign, so -1 packs to 0x1FFFFF and
        /// unpacks back to -1, giving a range of -1,048,576 to 1,048,575 per axis.
        /// </summary>
        public static void UnpackKey(long key, out int x, out int y, out int z)
        {
            x = SignExtend((key >> 42) & Mask);
            y = SignExtend((key >> 21) & Mask);
            z = SignExtend(key & Mask);
        }

        private static int SignExtend(long v) => (int)((v & 0x100000) != 0 ? v - 0x200000 : v);

        public static HullSurfaceResult Build(IMiniDimension dim, Cuboidi bounds)
        {
            var solid = new HashSet<long>();
            var probe = new BlockPos(0, 0, 0, 0);
            if (dim != null && bounds != null)
            {
                // Upper bounds are exclusive; a null dimension or null bounds gives an empty
                // result.
                for (int x = bounds.X1; x < bounds.X2; x++)
                    for (int y = bounds.Y1; y < bounds.Y2; y++)
                        for (int z = bounds.Z1; z < bounds.Z2; z++)
                        {
                            probe.Set(x, y, z);
                            // The reused probe is reset to dimension 0 before each adjustment and
                            // set to dimension 1 before its internal Y is read.
                            probe.SetDimension(0);
                            dim.AdjustPosForSubDimension(probe);
                            probe.SetDimension(1);
                            var block = dim.GetBlockOrNull(probe.X, probe.InternalY, probe.Z, BlockLayersAccess.Solid);
                            if (block == null || block.BlockId == 0 || block.IsLiquid()) continue;
                            solid.Add(PackKey(x, y, z));
                        }
            }

            var faces = new List<Vec3i>[6];
            for (int i = 0; i < 6; i++) faces[i] = new List<Vec3i>();
            var adjacency = new Dictionary<long, byte>();
            var top = new Dictionary<long, double>();
            foreach (long key in solid)
            {
                UnpackKey(key, out int x, out int y, out int z);
                byte bits = 0;
                // Bit order 1 −X, 2 +X, 4 −Y, 8 +Y, 16 −Z, 32 +Z; a face without a solid neighbour is exposed.
                int[,] d = { { -1, 0, 0 }, { 1, 0, 0 }, { 0, -1, 0 }, { 0, 1, 0 }, { 0, 0, -1 }, { 0, 0, 1 } };
                // For example, a block with solid neighbours only at +X and -Y gets bits 2 | 4 = 6
                // and is added to the other four face lists.
                for (int i = 0; i < 6; i++)
                {
                    if (solid.Contains(PackKey(x + d[i, 0], y + d[i, 1], z + d[i, 2]))) bits |= (byte)(1 << i);
                    else faces[i].Add(new Vec3i(x, y, z));
                }
                adjacency[key] = bits;
                long col = PackKey(x, 0, z);
                // The column key drops y; a column with solids at y 2 and 5 records 6, one above
                // its highest block.
                if (!top.TryGetValue(col, out double t) || y + 1 > t) top[col] = y + 1;
            }

            // Face lists are passed in +X, -X, +Y, -Y, +Z, -Z order, which swaps each pair
            // relative to the bit order.
            return new HullSurfaceResult(faces[1], faces[0], faces[3], faces[2], faces[5], faces[4],
                adjacency, solid, top, solid.Count, 0, null);
        }
    }
}
