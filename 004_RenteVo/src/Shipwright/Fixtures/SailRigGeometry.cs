using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Geometry math for the Sail authoring block: reads the yard, hoist and outboard,
    /// and the ray pick-plane. Resolved on demand from the live yard voxels, so a
    /// re-voxeled yard never leaves the sail wrong.
    /// </summary>
    public static class SailRigGeometry
    {
        // Cloth dimensions.
        public const float ClothBaseWidth = 1.8f;
        public const float ClothBaseHeight = 2.4f;
        public const float ClothThickness = 0.12f;
        public const float ClothFootY = 1f;
        public const float ClothCenterZ = 0.75f;

        public const int YardMinMajorVoxels = 8;
        public const int YardMinAspectRatio = 2;
        public const float PlaneGapBlocks = 0.02f;
        public const float MinClothHeightBlocks = 0.5f;

        /// <summary>Result of reading the fixture around an anchor.</summary>
        public readonly struct SailRig
        {
            public readonly bool Found;            // a horizontal yard was read
            public readonly bool AlongX;           // yard runs along x
            public readonly float Along01;         // centre along the yard, 0..1
            public readonly float Plane01;         // ray pick-plane coordinate
            public readonly float TopY;            // hoist span's top
            public readonly float BottomY;         // bottom bound
            public readonly int YardDy;            // cell offset of the yard above the anchor
            public readonly float BarBottomOriginY;// y of the yard's underside

            public SailRig(bool found, bool alongX, float along01, float plane01, float topY,
                           float bottomY, int yardDy, float barBottomOriginY)
            {
                Found = found;
                AlongX = alongX;
                Along01 = along01;
                Plane01 = plane01;
                TopY = topY;
                BottomY = bottomY;
                YardDy = yardDy;
                BarBottomOriginY = barBottomOriginY;
            }
        }

        public static SailRig Measure(IBlockAccessor accessor, BlockPos anchorPos, float extensionBlocks = 0f)
        {
            // Defaults when no yard is found.
            var unfound = new SailRig(false, true, 0.5f, 0.5f, 0f, 0f, 0, 0f);
            // Without an accessor or anchor there is nothing to read, so the caller gets the
            // centred, not-found rig rather than an exception.
            if (accessor == null || anchorPos == null) return unfound;

            int bestDy = 0;
            bool bestAlongX = true;
            List<uint> yard = null;
            SailYardReader.OutboardRead outboard = default;

            // Search down from three cells above the anchor; the first cell holding a
            // long, narrow horizontal yard wins.
            for (int dy = 3; dy >= 1 && yard == null; dy--)
            {
                try
                {
                    var cuboids = GetCellCuboids(accessor, anchorPos, dy);
                    if (cuboids == null || cuboids.Count == 0) continue;

                    // At dy = 1 this reads the anchor's own cell, whose filled columns count as
                    // mast when the yard cell is masked.
                    var belowCuboids = GetCellCuboids(accessor, anchorPos, dy - 1);
                    var o = SailYardReader.ReadOutboard(cuboids, belowCuboids);
                    if (!o.Any) continue;

                    int major = Math.Max(o.ExtentX, o.ExtentZ);
                    int minor = Math.Min(o.ExtentX, o.ExtentZ);
                    // A yard must span at least 8 voxels along its major axis and be at least
                    // twice as long as it is wide; e.g. extents 12 by 4 pass, 12 by 7 do not.
                    if (major < YardMinMajorVoxels || major < minor * YardMinAspectRatio) continue;

                    // The MAJOR horizontal axis is the yard's direction.
                    bestAlongX = o.ExtentX >= o.ExtentZ;
                    bestDy = dy;
                    yard = cuboids;
                    outboard = o;
                }
                catch (Exception) { }
            }

            if (yard == null) return unfound;

            // Yard limits along and across its own axis.
            int osMin = bestAlongX ? outboard.MinX : outboard.MinZ;
            int osMax = bestAlongX ? outboard.MaxX : outboard.MaxZ;
            int twMin = bestAlongX ? outboard.MinZ : outboard.MinX;
            int twMax = bestAlongX ? outboard.MaxZ : outboard.MaxX;
            int ySpanMin = outboard.MinY;
            int ySpanMax = outboard.MaxY;

            // The pick-plane sits just outside the yard, on the side of the cell centre
            // the yard lies on.
            float plane01 = (twMin + twMax) >= 16
                ? twMax / 16f + 0.06f + PlaneGapBlocks
                : twMin / 16f - 0.06f - PlaneGapBlocks;

            // Centre of the yard along its axis as a block fraction; e.g. osMin 2 and osMax 14
            // give 16 / 32 = 0.5.
            float along01 = (osMin + osMax) / (2f * SailYardReader.VoxelsPerBlock);
            // The underside of the yard in anchor-relative blocks; e.g. dy 2 with ySpanMin 8 gives
            // 2.5. It is the stretch anchor, not the cloth top.
            float topAnchorY = bestDy + ySpanMin / (float)SailYardReader.VoxelsPerBlock;
            float topY = bestDy + (ySpanMin + ySpanMax) / (2f * SailYardReader.VoxelsPerBlock);

            var band = SailMastGeometry.StretchBandOrigin(topAnchorY);
            float anchorStretch = band.Item1;
            float grabbedBandOrigin = band.Item2;
            // The cloth top is the yard's vertical middle, passed through the same stretch as
            // lower cuboids so both are compared in stretched space.
            float barTop = SailMastGeometry.Stretch(topY, anchorStretch, grabbedBandOrigin, extensionBlocks);

            // Bottom bound: the cloth's full height below the bar, but never under y = 1.
            float gapBar = plane01 - 0.06f;
            float gapCloth = plane01 + 0.06f;
            // Cuboids topping out above this point, half a block under the bar, cannot raise the
            // bound.
            float v = barTop - 0.5f;
            float clothHeightBlocks = ClothBaseHeight + Math.Max(0f, extensionBlocks);
            // A full-height cloth below the bar is clamped so the bound never drops under y = 1.
            float planeMax = Math.Max(barTop - clothHeightBlocks, 1f);

            // Any cuboid below the yard that reaches into the pick-plane band and tops out
            // between the bound and half a block under the bar raises the bound above it.
            for (int dyLower = 1; dyLower <= bestDy; dyLower++)
            {
                try
                {
                    // The yard cell's cuboids are reused instead of read again; cells at other
                    // heights are fetched fresh.
                    List<uint> cuboids = (dyLower == bestDy)
                        ? yard
                        : GetCellCuboids(accessor, anchorPos, dyLower);
                    if (cuboids == null) continue;
                    for (int i = 0; i < cuboids.Count; i++)
                    {
                        BlockEntityMicroBlock.FromUint(
                            cuboids[i],
                            out int xMg, out int yMg, out int zMg,
                            out int xMaxMg, out int yMaxMg, out int zMaxMg, out int material);

                        int u = bestAlongX ? zMg : xMg;
                        int vAxis = bestAlongX ? zMaxMg : xMaxMg;

                        float clothTop = SailMastGeometry.Stretch(
                            dyLower + yMaxMg / 16f, anchorStretch, grabbedBandOrigin, extensionBlocks);

                        // Cuboids that top out at or below the current bound cannot raise it.
                        if (clothTop <= planeMax) continue;

                        if (clothTop > v) continue;

                        bool planeOverlapsBarY = vAxis / 16f > gapBar + 0.001f;
                        bool planeOverlapsClothY = u / 16f < gapCloth - 0.001f;

                        // Only a cuboid that crosses both edges of the plane band raises the
                        // bound, and then to 0.01 above its stretched top.
                        if (planeOverlapsBarY && planeOverlapsClothY)
                            planeMax = clothTop + 0.01f;
                    }
                }
                catch (Exception) { }
            }

            // This keeps at least half a block between bar and bound, overriding the y = 1 clamp
            // when the bar is low.
            if (barTop - planeMax < 0.5f) planeMax = barTop - 0.5f;

            return new SailRig(true, bestAlongX, along01, plane01, barTop, planeMax, bestDy, topAnchorY);
        }

        public static List<uint> GetCellCuboids(IBlockAccessor accessor, BlockPos anchorPos, int dy)
        {
            var pos = new BlockPos(anchorPos.X, anchorPos.Y + dy, anchorPos.Z, anchorPos.dimension);
            // A cell that is not a micro block yields null, which callers treat as empty.
            if (!(accessor.GetBlockEntity(pos) is BlockEntityMicroBlock be)) return null;
            return be.VoxelCuboids;
        }
    }
}
