using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// One placed carve cell: its assembly-local offset and its micro-block geometry.
    /// Block entity renderers do not hand out their per-cuboid block ids, so those are
    /// captured from the live <see cref="BlockEntityMicroBlock"/> as well.
    /// </summary>
    public sealed class OarCarveCell
    {
        public Vec3i Offset { get; }
        public System.Collections.Generic.List<uint> Cuboids { get; }
        public int[] BlockIds { get; }
        public int[] DecorIds { get; }

        public OarCarveCell(Vec3i offset, System.Collections.Generic.List<uint> cuboids, int[] blockIds, int[] decorIds = null)
        {
            Offset = offset;
            Cuboids = cuboids;
            BlockIds = blockIds;
            DecorIds = decorIds;
        }
    }

    /// <summary>
    /// Meshing and geometry for the Awakened Carved Oar's single-piece render. The
    /// lifecycle, the draw and the logging live on <see cref="OarCarveRenderer"/>;
    /// this is the pure half of it, which is why it can be exercised off the draw path.
    /// </summary>
    public static class OarCarveMesh
    {
        /// <summary>
        /// One mesh for the carve: the cells' micro-blocks re-meshed together, each
        /// translated to its own offset, with the vertex colours forced to full white.
        /// </summary>
        public static MeshData BuildCombined(ICoreClientAPI capi, System.Collections.Generic.IReadOnlyList<OarCarveCell> cells)
        {
            if (capi == null || cells == null || cells.Count == 0)
            {
                return null;
            }

            MeshData combined = null;
            for (int i = 0; i < cells.Count; i++)
            {
                OarCarveCell cell = cells[i];
                // Each cell is meshed on its own so that its offset can be applied before it is
                // merged.
                MeshData mesh = BlockEntityMicroBlock.CreateMesh(capi, cell.Cuboids, cell.BlockIds, cell.DecorIds, null, null, 0);
                if (mesh == null || mesh.VerticesCount == 0)
                {
                    continue;
                }

                // The half-block shift moves each cell's geometry from its own corner to its
                // centre; the pivot and the stretch bands are measured in this space.
                mesh.Translate(cell.Offset.X - 0.5f, cell.Offset.Y - 0.5f, cell.Offset.Z - 0.5f);
                if (combined == null)
                {
                    combined = mesh;
                }
                else
                {
                    combined.AddMeshData(mesh);
                }
            }

            if (combined == null || combined.VerticesCount == 0)
            {
                return null;
            }

            if (combined.Rgba != null)
            {
                // Every colour byte, alpha included, becomes 255, which removes baked tint and
                // shading.
                System.Array.Fill(combined.Rgba, (byte)255);
            }

            return combined;
        }

        /// <summary>
        /// A stamp of the carve geometry's contents. The cell count alone cannot key it,
        /// because a cell's cuboids can change without the count changing. The sums are
        /// deliberately cheap; they only need to move when the cuboids do, and a collision
        /// costs one missed carve update.
        /// </summary>
        public static long ContentKey(System.Collections.Generic.IReadOnlyList<OarCarveCell> cells)
        {
            // Null and empty lists both give 17, so the two hash the same.
            long key = 17;
            if (cells == null)
            {
                return key;
            }

            for (int i = 0; i < cells.Count; i++)
            {
                OarCarveCell cell = cells[i];
                int count = cell.Cuboids?.Count ?? 0;
                // First AND last cuboid, because the order is assembler order and not
                // stable across rebakes.
                key = (key * 31) + count;
                // Cuboids are packed uints; widening to long keeps large values positive in the
                // sum.
                key = (key * 31) + (count > 0 ? cell.Cuboids[0] : 0);
                key = (key * 31) + (count > 0 ? cell.Cuboids[count - 1] : 0);
                key = (key * 31) + (cell.BlockIds?.Length ?? 0);
                key = (key * 31) + (cell.BlockIds != null && cell.BlockIds.Length > 0 ? cell.BlockIds[0] : 0);
                // The offsets are in the key so that a rotation that moves cells without changing
                // their cuboids still changes it.
                key = (key * 31) + cell.Offset.X;
                key = (key * 31) + cell.Offset.Y;
                key = (key * 31) + cell.Offset.Z;
            }
            return key;
        }

        /// <summary>
        /// The extreme projections of the geometry's vertices along the carve axis, read
        /// from the local-space positions so the axis and the positions share a space.
        /// </summary>
        public static (float sMin, float sMax) ProjectionBounds(float[] xyz, int vertexCount, Vec3d axis)
        {
            if (xyz == null || vertexCount <= 0)
            {
                return (0f, 0f);
            }

            float ax = (float)axis.X;
            float ay = (float)axis.Y;
            float az = (float)axis.Z;
            // Starts from the float extremes so the first vertex sets both bounds.
            float min = float.MaxValue;
            float max = float.MinValue;
            for (int i = 0; i < vertexCount; i++)
            {
                int o = i * 3;
                float s = (xyz[o] * ax) + (xyz[o + 1] * ay) + (xyz[o + 2] * az);
                if (s < min)
                {
                    min = s;
                }
                if (s > max)
                {
                    max = s;
                }
            }
            return (min, max);
        }

        /// <summary>
        /// The carve as ONE band-confined stretch along its axis, per-vertex with no seam
        /// to tear between pieces: each vertex moves along the axis by
        /// <see cref="OarCarveGeometry.StretchProjection"/> of its projection.
        /// <paramref name="a"/> and <paramref name="b"/> are the band's projections,
        /// measured from the geometry by the caller; <paramref name="extension"/> is the
        /// added length.
        /// </summary>
        public static void StretchInPlace(float[] xyz, int vertexCount, Vec3d axis, float a, float b, float extension)
        {
            if (xyz == null || vertexCount <= 0 || extension <= 0f)
            {
                return;
            }

            float ax = (float)axis.X;
            float ay = (float)axis.Y;
            float az = (float)axis.Z;
            for (int i = 0; i < vertexCount; i++)
            {
                int o = i * 3;
                float s = (xyz[o] * ax) + (xyz[o + 1] * ay) + (xyz[o + 2] * az);
                float d = OarCarveGeometry.StretchProjection(s, a, b, extension) - s;
                // Vertices on the grip-end segment have d = 0 and are left untouched.
                if (d != 0f)
                {
                    xyz[o] += d * ax;
                    xyz[o + 1] += d * ay;
                    xyz[o + 2] += d * az;
                }
            }
        }

        /// <summary>
        /// Snapshots a placed cell's micro-block, copying the live collections.
        /// Null when the cell holds no usable micro-block.
        /// </summary>
        public static OarCarveCell Snapshot(BlockEntityMicroBlock micro, Vec3i offset)
        {
            if (micro?.VoxelCuboids == null || micro.BlockIds == null)
            {
                return null;
            }
            // An empty micro-block would mesh to nothing, so it is dropped here rather than in
            // BuildCombined.
            if (micro.VoxelCuboids.Count == 0 || micro.BlockIds.Length == 0)
            {
                return null;
            }

            // The collections are copied so nothing aliases the live entity's own.
            var cuboids = new System.Collections.Generic.List<uint>(micro.VoxelCuboids);
            int[] blockIds = (int[])micro.BlockIds.Clone();
            int[] decorIds = micro.DecorIds != null ? (int[])micro.DecorIds.Clone() : null;
            return new OarCarveCell(offset, cuboids, blockIds, decorIds);
        }
    }
}
