using RenteVo.Idol;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// CPU-only model of the Awakened Carved Oar's dynamic carve: a geometry stretch
    /// rather than a taller second mesh. Canonical carve footprint is
    /// in assembly-local coordinates (before origin-rotation, matching
    /// <see cref="DormantAssemblyData.RotatePlacementOffset"/>).
    ///
    /// This class holds the offsets and the constants the key, the band and the axis
    /// are built from — each a single declaration, so the key cannot drift from the
    /// mesh. <see cref="OarCarveRenderer"/> owns the lifecycle, the draw and the
    /// logging; <see cref="OarCarveMesh"/> owns building and stretching.
    /// </summary>
    public static class OarCarveGeometry
    {
        /// <summary>
        /// Canonical assembly-local carve cells. Index 3 — (1,2,0) — is the grip cell.
        /// </summary>
        public static readonly Vec3i[] CanonicalCellOffsets =
        {
            new Vec3i(0, 0, 0),
            new Vec3i(0, 1, 0),
            new Vec3i(1, 1, 0),
            new Vec3i(1, 2, 0),
        };

        /// <summary>Index of the grip cell in <see cref="CanonicalCellOffsets"/>; the placement-rotated list carries it at the same index.</summary>
        public const int GripCellIndex = 3;

        /// <summary>
        /// Run 1 and rise 2 match the grip cell (1,2,0) and the -2 drop per block of run in
        /// CanonicalAxis.
        /// </summary>
        public const int CanonicalRun = 1;
        public const int CanonicalRise = 2;

        /// <summary>Below this absolute axis Y the column is treated as level and not stretched.</summary>
        public const float MinAxisYMagnitude = 0.2f;

        /// <summary>Cap on how far along the column the tip may travel.</summary>
        public const float MaxTipTravelBlocks = 16f;

        public const float GripEndFixedBlocks = 1f;
        public const float BladeEndFixedBlocks = 1.2f;
        /// <summary>
        /// With a 2-block span each end zone is capped at 0.7, under the fixed 1 and 1.2, so the
        /// band is never inverted.
        /// </summary>
        public const float MaxEndZoneFraction = 0.35f;

        /// <summary>
        /// A placed cell's offset rotated the way the rest of the assembly is, so the four
        /// offsets always share one grid.
        /// </summary>
        public static Vec3i[] CellOffsets(int placementRotation)
        {
            Vec3i[] cells = new Vec3i[CanonicalCellOffsets.Length];
            for (int i = 0; i < CanonicalCellOffsets.Length; i++)
            {
                Vec3i offset = CanonicalCellOffsets[i];
                (int x, int z) rotated = DormantAssemblyData.RotatePlacementOffset(offset.X, offset.Z, placementRotation);
                // Y is never rotated: placement rotation turns only the horizontal plane.
                cells[i] = new Vec3i(rotated.x, offset.Y, rotated.z);
            }
            return cells;
        }

        /// <summary>
        /// The grip cell's offset from the build origin, rotated by the placement.
        /// </summary>
        public static Vec3i GripOffset(int placementRotation)
        {
            Vec3i canonical = CanonicalCellOffsets[GripCellIndex];
            (int x, int z) rotated = DormantAssemblyData.RotatePlacementOffset(canonical.X, canonical.Z, placementRotation);
            return new Vec3i(rotated.x, canonical.Y, rotated.z);
        }

        /// <summary>
        /// Unit axis of the cell column: from the placed grip cell back toward the origin.
        /// </summary>
        public static Vec3d CarveAxis(int placementRotation)
        {
            Vec3i grip = GripOffset(placementRotation);
            // For rotation 0 the grip is (1,2,0), so the axis is (-1,-2,0)/sqrt(5), about (-0.447,
            // -0.894, 0).
            return Normalize(-grip.X, -grip.Y, -grip.Z);
        }

        /// <summary>
        /// The canonical carve direction: outward along the cardinal with a drop of two
        /// blocks per block of run. An unresolved direction yields straight down.
        /// </summary>
        public static Vec3d CanonicalAxis(int dirIndex)
        {
            if (dirIndex < 0 || dirIndex >= OarWaterProbe.OutwardOffsets.Length)
            {
                return new Vec3d(0, -1, 0);
            }

            (int dx, int dz, _) = OarWaterProbe.OutwardOffsets[dirIndex];
            // For dx=1, dz=0 this is (1,-2,0)/sqrt(5): it points outward and down, unlike
            // CarveAxis, which points back from the grip.
            return Normalize(dx, -2, dz);
        }

        /// <summary>
        /// The axis to stretch along, coherent with the outboard ring.
        ///
        /// When the cell column does not point outboard, the canonical outboard axis
        /// replaces it. When the outboard direction fails to resolve there is nothing to
        /// be coherent with, so the cell column answers instead.
        /// </summary>
        public static (Vec3d axis, bool derived) ResolveAxis(int placementRotation, int outboardDirIndex)
        {
            Vec3d carveAxis = CarveAxis(placementRotation);
            if (outboardDirIndex < 0 || outboardDirIndex >= OarWaterProbe.OutwardOffsets.Length)
            {
                return (carveAxis, false);
            }

            (int dx, int dz, _) = OarWaterProbe.OutwardOffsets[outboardDirIndex];
            // A zero or negative horizontal dot means the column runs inboard or sideways, so the
            // canonical outboard axis replaces it.
            if (carveAxis.X * dx + carveAxis.Z * dz <= 0)
            {
                return (CanonicalAxis(outboardDirIndex), true);
            }
            return (carveAxis, false);
        }

        /// <summary>
        /// The first rotation whose cell column points along the outboard direction, or
        /// the placed one when there is no such rotation or no ring was found.
        /// </summary>
        public static int EffectiveRotation(int placementRotation, int outboardDirIndex)
        {
            // Masking to 0..3 keeps a rotation outside that range from indexing a fifth
            // orientation.
            int rotation = placementRotation & 3;
            if (outboardDirIndex < 0 || outboardDirIndex >= OarWaterProbe.OutwardOffsets.Length)
            {
                return rotation;
            }

            (int dx, int dz, _) = OarWaterProbe.OutwardOffsets[outboardDirIndex];
            // Takes the first match in rotation order, so when more than one rotation faces
            // outboard, the lowest one wins.
            for (int r = 0; r < 4; r++)
            {
                Vec3d axis = CarveAxis(r);
                if (axis.X * dx + axis.Z * dz > 0)
                {
                    return r;
                }
            }
            return rotation;
        }

        /// <summary>
        /// The yaw between the placed orientation's cell column and the effective one, as
        /// a rotation about the mesh's local Y. Zero when either column has no horizontal
        /// cardinal.
        /// </summary>
        public static float SnapYawRadians(int placementRotation, int effectiveRotation)
        {
            int placedDirIndex = OarStrokeAnimator.HorizontalCardinalIndex(CarveAxis(placementRotation));
            int effectiveDirIndex = OarStrokeAnimator.HorizontalCardinalIndex(CarveAxis(effectiveRotation));
            if (placedDirIndex < 0 || effectiveDirIndex < 0)
            {
                return 0f;
            }

            // OarLoomGeometry is the ONE yaw convention: the loom's axis and the cell
            // column it shadows are the same axis under the same mapping.
            return OarLoomGeometry.LoomYawRadians(effectiveDirIndex)
                - OarLoomGeometry.LoomYawRadians(placedDirIndex);
        }

        /// <summary>
        /// How far the blade must drop to reach the water, in blocks — the vertical part
        /// of the bound ray's axis times the loom's length. Zero means no shaft or no
        /// bound ray, so there is nothing to stretch to.
        /// </summary>
        public static float DropToWaterBlocks(int reachCells, int dirIndex, int rayIndex)
        {
            if (reachCells <= 0 || dirIndex < 0 || rayIndex < 0)
            {
                return 0f;
            }

            // Only the vertical part of the ray counts; a ray at angle 0 drops nothing, however
            // long the loom.
            return (float)(System.Math.Abs(OarLoomGeometry.LocalAxis(dirIndex, rayIndex).Y)
                * OarLoomGeometry.LoomLength(reachCells));
        }

        /// <summary>
        /// How far along the carve column one must travel to drop by <paramref name="dropY"/>,
        /// capped so an overstated drop or a flat axis cannot launch the blade too far.
        /// </summary>
        public static float TipTravelBlocks(float dropY, double axisY)
        {
            if (dropY <= 0)
            {
                return 0f;
            }

            double magnitude = System.Math.Abs(axisY);
            // Dividing by a near-flat axis would blow up the travel; below 0.2 no stretch is made
            // at all, not a capped one.
            if (magnitude < MinAxisYMagnitude)
            {
                return 0f;
            }

            // Axis Y of -0.894 with a drop of 3 gives 3.36 blocks of travel; the result is never
            // more than 16.
            return (float)System.Math.Min(dropY / magnitude, MaxTipTravelBlocks);
        }

        /// <summary>The travel a drop implies beyond the carve tip's own projection.</summary>
        public static float Extension(float tipTravel, float carveTipProjection)
        {
            // A tip that already reaches as far as the travel needs gives 0, so the carve never
            // shrinks.
            return System.Math.Max(0f, tipTravel - carveTipProjection);
        }

        /// <summary>
        /// The projections the stretch is confined between: the grip's end fixed, the blade's
        /// end short of the tip.
        /// </summary>
        public static (float a, float b) StretchBand(float sMin, float sMax)
        {
            float span = sMax - sMin;
            if (span <= 0)
            {
                return (sMin, sMax);
            }

            // At most MaxEndZoneFraction of the span on each end, so a band that is
            // honoured in full cannot cross itself on a short carve.
            float fromGripEnd = System.Math.Min(GripEndFixedBlocks, span * MaxEndZoneFraction);
            float fromBladeEnd = System.Math.Min(BladeEndFixedBlocks, span * MaxEndZoneFraction);
            // Span 4 gives end zones of 1 and 1.2, so the band is [sMin+1, sMax-1.2].
            return (sMin + fromGripEnd, sMax - fromBladeEnd);
        }

        /// <summary>
        /// The stretch's piecewise-linear projection map: slope 1 on the grip end,
        /// 1+extension/span inside the band, slope 1 again from the blade end to the tip.
        /// </summary>
        public static float StretchProjection(float s, float a, float b, float extension)
        {
            // No extension leaves every projection where it is, so the map is the identity.
            if (extension <= 0)
            {
                return s;
            }
            if (s <= a)
            {
                return s;
            }
            if (s >= b)
            {
                // Beyond the band every vertex moves rigidly by the full extension, so the blade
                // keeps its shape.
                return s + extension;
            }

            float span = b - a;
            if (span <= 0)
            {
                return s;
            }
            // Band 0..2 with extension 1 scales by 1.5: s=1 maps to 1.5 and s=2 maps to 3, which
            // meets the slope-1 segment above without a gap.
            return a + (s - a) * ((span + extension) / span);
        }

        private static Vec3d Normalize(double x, double y, double z)
        {
            double length = System.Math.Sqrt((x * x) + (y * y) + (z * z));
            // A zero vector falls back to straight down instead of dividing by zero.
            if (length <= 1e-9)
            {
                return new Vec3d(0, -1, 0);
            }

            return new Vec3d(x / length, y / length, z / length);
        }
    }
}
