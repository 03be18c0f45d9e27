using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Totem.Altar
{
    /// <summary>
    /// Stateless helper that carves a narrow indentation trench along a star line's angle
    /// on the microblock voxels of a star-line block.
    ///
    /// Does NOT set IsStarLine metadata — that's handled by the caller.
    /// </summary>
    public static class StarLineChiseler
    {
        /// <summary>Trench width: 2 voxels in the line angle direction.</summary>
        internal const int TrenchWidth = 2;

        /// <summary>Trench depth: 2 voxel layers into the top face (y=15 and y=14).</summary>
        internal const int TrenchDepth = 2;

        /// <summary>Grid size for 16x16x16 voxel masks.</summary>
        internal const int GridSize = 16;

        /// <summary>Center coordinate of the grid (7.5).</summary>
        internal const float GridCenter = 7.5f;

        /// <summary>Divot radius: 3 voxels from center for the divot fill area.</summary>
        private const int DivotRadius = 3;

        /// <summary>Divot depth: 1 voxel layer from the top surface.</summary>
        private const int DivotDepth = 1;

        /// <summary>
        /// Carves an indentation trench along the given angle on a star-line block.
        /// Sets the entire voxel grid solid, then carves the trench, then sets block
        /// material appearance to the sand block and applies the mask.
        ///
        /// For intersection blocks, carves two trenches (primary + secondary).
        /// The trench offsets parameter shifts trenches for grid-origin blocks.
        /// </summary>
        /// <param name="world">Server world for block access.</param>
        /// <param name="pos">Position of the star-line block.</param>
        /// <param name="lineAngle">Primary line angle in radians.</param>
        /// <param name="isIntersection">Whether this is an intersection (x=0 or z=0 crossing).</param>
        /// <param name="sandBlockId">Block ID of the star sand powder (for appearance).</param>
        /// <param name="trenchOffsetVoxels">Perpendicular offset for primary trench (voxels).</param>
        /// <param name="secondLineAngle">Secondary line angle for intersections (radians).</param>
        /// <param name="secondTrenchOffsetVoxels">Perpendicular offset for secondary trench (voxels).</param>
        public static void CarveIndentation(
            IWorldAccessor world,
            BlockPos pos,
            float lineAngle,
            bool isIntersection,
            int sandBlockId,
            float trenchOffsetVoxels = 0f,
            float secondLineAngle = 0f,
            float secondTrenchOffsetVoxels = 0f)

        {
            // Carving needs a microblock entity. Any other block entity, or none at all, is logged
            // and left untouched.
            var be = world.BlockAccessor.GetBlockEntity(pos) as BlockEntityMicroBlock;
            if (be == null)
            {
                world.Logger.Warning(
                    "[RenteVo] StarLineChiseler: no microblock entity at {0}. Skipping indentation carve.",
                    pos);
                return;
            }

            // Create solid voxel mask (all true = all filled)
            var voxels = new BoolArray16x16x16();
            // The material grid is all zero, so every solid voxel uses palette index 0, which is
            // the single sand id set below.
            var materials = new byte[GridSize, GridSize, GridSize];

            // The grid is filled first and only then carved, so the result depends only on the
            // angles and offsets, never on the block's previous voxels.
            FillSolid(voxels);

            // Carve the primary angular trench
            CarveTrench(voxels, lineAngle, TrenchDepth, trenchOffsetVoxels);

            // If intersection, carve the secondary trench
            if (isIntersection)
            {
                // The second trench is carved into the same grid. Where the two bands overlap,
                // those voxels are simply cleared twice.
                CarveTrench(voxels, secondLineAngle, TrenchDepth, secondTrenchOffsetVoxels);
            }

            // Set block appearance to sand block
            be.BlockIds = new int[] { sandBlockId };
            // The palette and the voxel data are written together. The one-entry BlockIds list
            // must match the all-zero material indices.
            be.SetData(voxels, materials);

        }

        /// <summary>
        /// Carves a trench along the given angle on a 16x16x16 voxel grid.
        /// Clears voxels within the trench band at the specified depth from the top face (y=15).
        ///
        /// Trench band: voxels whose center lies within TrenchWidth/2 perpendicular distance
        /// from the line passing through the grid origin at the given angle, shifted by the offset.
        /// </summary>
        internal static void CarveTrench(BoolArray16x16x16 voxels, float lineAngle, int depth, float trenchOffsetVoxels = 0f)
        {
            double cosA = Math.Cos(lineAngle);
            double sinA = Math.Sin(lineAngle);

            // Perpendicular direction: rotate by 90 degrees
            // Perpendicular = (-sin, cos)
            // Perpendicular distance from point (x, z) to line through the grid origin with angle θ:
            //   d = x*(-sinθ) + z*(cosθ) — dot product with normal
            // We check |d + offset| <= halfWidth

            const double halfWidth = TrenchWidth / 2.0; // 1.0

            // Offset by trench offset: shifts the trench center line perpendicular to the angle direction
            double centerOffset = trenchOffsetVoxels;

            for (int x = 0; x < GridSize; x++)
            {
                for (int z = 0; z < GridSize; z++)
                {
                    // Voxel center
                    double vx = x + 0.5;
                    // Distances are measured from voxel centres (index + 0.5) in voxel units, with
                    // the line passing through grid corner (0,0), not through the grid centre.
                    double vz = z + 0.5;

                    // Perpendicular distance from the line through the grid origin at lineAngle
                    double perpDist = -vx * sinA + vz * cosA;

                    // The band is inclusive at a distance of 1. At angle 0, perpDist equals vz:
                    // with no offset only z = 0 is carved (0.5 is in, 1.5 is out), while an offset
                    // of -8 carves z = 7 and 8 (centres 7.5 and 8.5).
                    if (Math.Abs(perpDist + centerOffset) <= halfWidth)
                    {
                        // Carve from top face surface (y=15) down by depth
                        for (int d2 = 0; d2 < depth; d2++)
                        {
                            // Top layer is y = 15. With the default depth of 2, layers 15 and 14
                            // are cleared across the whole band.
                            int yIdx = (15) - d2;
                            voxels[x, yIdx, z] = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills a shallow radial divot (converge point) at the microblock level.
        /// Uses ConvertToVoxels to extract the existing sand voxels, adds the divot powder
        /// block to the palette, clears the top voxel layer within the divot radius and
        /// paints the solid voxels beneath it with the divot powder.
        ///
        /// The divot powder stays in the voxel model — it doesn't fall as a falling block.
        /// </summary>
        /// <param name="world">Server world for block access.</param>
        /// <param name="pos">Position of the star-line block.</param>
        /// <param name="powderBlockId">Block ID of the star sand powder to use for the divot.</param>
        public static void FillDivot(
            IWorldAccessor world,
            BlockPos pos,
            int powderBlockId)
        {
            // Like the carve, this is a no-op with a warning unless a microblock entity is
            // present.
            var be = world.BlockAccessor.GetBlockEntity(pos) as BlockEntityMicroBlock;
            if (be == null)
            {
                world.Logger.Warning(
                    "[RenteVo] StarLineChiseler.FillDivot: no microblock entity at {0}. Divot fill skipped.",
                    pos);
                return;
            }

            // Extract current voxel model (from CarveIndentation's SetData call)
            be.ConvertToVoxels(out BoolArray16x16x16 voxels, out byte[,,] materialIndices);

            // Determine the palette index for the divot powder.
            // The existing BlockIds from CarveIndentation = [sandBlockId].
            // We need to find or add the divot powder in the palette.
            int existingIndex;
            // An empty palette gets index 0 as air and index 1 as powder. Existing material
            // indices of 0 then point at the id 0 entry.
            if (be.BlockIds == null || be.BlockIds.Length == 0)
            {
                // Shouldn't happen after CarveIndentation, but handle gracefully
                be.BlockIds = new int[] { 0, powderBlockId }; // 0 = air, 1 = powder
                existingIndex = 1;
            }
            else
            {
                // Find existing powder in palette or append it
                existingIndex = -1;
                // Reusing an existing entry stops repeated divot fills from growing the palette
                // with duplicate powder ids.
                for (int i = 0; i < be.BlockIds.Length; i++)
                {
                    if (be.BlockIds[i] == powderBlockId)
                    {
                        existingIndex = i;
                        break;
                    }
                }
                if (existingIndex < 0)
                {
                    // A missing powder id is appended, so the indices already in the voxel data
                    // stay valid.
                    existingIndex = be.BlockIds.Length;
                    int[] newIds = new int[existingIndex + 1];
                    System.Array.Copy(be.BlockIds, newIds, be.BlockIds.Length);
                    newIds[existingIndex] = powderBlockId;
                    be.BlockIds = newIds;
                }
            }

            // Modify the voxel grid within DivotRadius of the top-center.
            // We use squared distance for clipping: skip if (x-7.5)^2 + (z-7.5)^2 > 3^2 = 9.
            float divotRadiusSq = DivotRadius * DivotRadius;
            int topY = 15;

            for (int x = 0; x < GridSize; x++)
            {
                for (int z = 0; z < GridSize; z++)
                {
                    // This is measured from the true grid centre (7.5). For example, x = 7, z = 10
                    // gives 0.25 + 6.25 = 6.5, which is no more than 9 and so lies inside.
                    float vx = x + 0.5f - GridCenter;
                    float vz = z + 0.5f - GridCenter;
                    float distSq = vx * vx + vz * vz;

                    if (distSq <= divotRadiusSq)
                    {
                        // Inside divot: clear DivotDepth voxels from the top to form the depression
                        for (int d = 0; d < DivotDepth; d++)
                        {
                            int y = topY - d;
                            // With DivotDepth 1, only the y = 15 layer inside the radius is
                            // cleared.
                            voxels[x, y, z] = false;
                        }
                        // Material: paint the voxel below the depression with powder
                        int matY = topY - 1;
                        // Only voxels that are still solid take the powder index, so trench cells
                        // already cleared at y = 14 stay empty.
                        if (matY >= 0 && voxels[x, matY, z])
                        {
                            materialIndices[x, matY, z] = (byte)existingIndex;
                        }
                    }
                }
            }

            // Write the modified voxel data back
            be.SetData(voxels, materialIndices);
        }

        /// <summary>
        /// Fills a 16x16x16 voxel grid entirely with true (solid).
        /// </summary>
        internal static void FillSolid(BoolArray16x16x16 voxels)
        {
            // Every voxel in the 16 by 16 by 16 grid (4096 cells) is set to solid.
            for (int x = 0; x < GridSize; x++)
                for (int y = 0; y < GridSize; y++)
                    for (int z = 0; z < GridSize; z++)
                        voxels[x, y, z] = true;
        }

        /// <summary>
        /// Stamps star-line metadata onto the BE via BEBehaviorAltarStarLine.
        /// This is a convenience wrapper used by the command after carving.
        /// </summary>
        /// <param name="world">Server world.</param>
        /// <param name="pos">Block position.</param>
        /// <param name="lineAngle">Primary line angle in radians.</param>
        /// <param name="isIntersection">Whether this is an intersection.</param>
        /// <param name="lineIndex">Star-line number (0-7).</param>
        /// <param name="diasPos">Center Dias block position.</param>
        public static void StampMetadata(
            IWorldAccessor world,
            BlockPos pos,
            float lineAngle,
            bool isIntersection,
            int lineIndex,
            BlockPos diasPos)
        {
            var be = world.BlockAccessor.GetBlockEntity(pos);
            // An empty position returns silently. Only a missing behaviour on an existing entity
            // is logged.
            if (be == null) return;

            var behavior = be.GetBehavior<BEBehaviorAltarStarLine>();
            if (behavior == null)
            {
                world.Logger.Warning(
                    "[RenteVo] StarLineChiseler.StampMetadata: no AltarStarLine behavior at {0}. Metadata not stored.",
                    pos);
                return;
            }

            behavior.IsStarLine = true;
            behavior.LineAngle = lineAngle;
            behavior.IsIntersection = isIntersection;
            behavior.LineIndex = lineIndex;
            // A copy is stored so the caller's BlockPos can change later without moving the stored
            // dias reference.
            behavior.DiasPos = diasPos.Copy();

            // Persist across chunk reloads
            be.MarkDirty(true);
        }
    }
}
