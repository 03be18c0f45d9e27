using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RenteVo.Totem.Altar;

/// <summary>
/// Lays a pentagram of the given radius on the floor around a center. The star's turn is fixed by
/// the world seed and the center, so one site always gets the same star. Line i runs from vertex i
/// to vertex i+2; a block on two lines is an intersection.
/// </summary>
public static class PentagramGeometryComputer
{
    public static PentagramGeometry Compute(int seed, BlockPos center, int pentagramRadius)
    {
        double turn = (GameMath.MurmurHash3Mod(center.X, seed, center.Z, 3600) / 10.0) * Math.PI / 180.0;
        var pts = new (double x, double z)[5];
        var vertices = new BlockPos[5];
        for (int i = 0; i < 5; i++)
        {
            double a = turn + i * 2 * Math.PI / 5;
            pts[i] = (center.X + 0.5 + pentagramRadius * Math.Cos(a), center.Z + 0.5 + pentagramRadius * Math.Sin(a));
            vertices[i] = new BlockPos((int)Math.Floor(pts[i].x), center.Y, (int)Math.Floor(pts[i].z), center.dimension);
        }

        // Lines i and i+1 cross at an inner vertex.
        var inner = new BlockPos[5];
        for (int i = 0; i < 5; i++)
        {
            var (a1, a2) = (pts[i], pts[(i + 2) % 5]);
            var (b1, b2) = (pts[(i + 1) % 5], pts[(i + 3) % 5]);
            double d = (a2.x - a1.x) * (b2.z - b1.z) - (a2.z - a1.z) * (b2.x - b1.x);
            double t = ((b1.x - a1.x) * (b2.z - b1.z) - (b1.z - a1.z) * (b2.x - b1.x)) / d;
            inner[i] = new BlockPos((int)Math.Floor(a1.x + t * (a2.x - a1.x)), center.Y, (int)Math.Floor(a1.z + t * (a2.z - a1.z)), center.dimension);
        }

        var byCell = new Dictionary<(int, int), StarLineBlock>();
        for (int i = 0; i < 5; i++)
        {
            var (p, q) = (pts[i], pts[(i + 2) % 5]);
            float angle = (float)Math.Atan2(q.z - p.z, q.x - p.x);
            double len = Math.Sqrt((q.x - p.x) * (q.x - p.x) + (q.z - p.z) * (q.z - p.z));
            for (double s = 0; s <= len; s += 0.25)
            {
                double x = p.x + (q.x - p.x) * s / len, z = p.z + (q.z - p.z) * s / len;
                var cell = ((int)Math.Floor(x), (int)Math.Floor(z));
                // Offset of the line from the block's middle, across the line, in voxels.
                float offset = (float)(((cell.Item1 + 0.5 - p.x) * -(q.z - p.z) + (cell.Item2 + 0.5 - p.z) * (q.x - p.x)) / len * -16.0);
                if (!byCell.TryGetValue(cell, out var slb))
                {
                    byCell[cell] = new StarLineBlock
                    {
                        Position = new BlockPos(cell.Item1, center.Y, cell.Item2, center.dimension),
                        LineAngle = angle, LineIndex = i, TrenchOffsetVoxels = offset,
                    };
                }
                else if (slb.LineIndex != i && !slb.IsIntersection)
                {
                    slb.IsIntersection = true;
                    slb.SecondLineAngle = angle;
                    slb.SecondTrenchOffsetVoxels = offset;
                    byCell[cell] = slb;
                }
            }
        }

        // Every floor block whose middle lies inside the outline of the points, plus the line blocks.
        var all = new List<BlockPos>();
        for (int x = center.X - pentagramRadius - 1; x <= center.X + pentagramRadius + 1; x++)
            for (int z = center.Z - pentagramRadius - 1; z <= center.Z + pentagramRadius + 1; z++)
                if (byCell.ContainsKey((x, z)) || InsideConvex(pts, x + 0.5, z + 0.5))
                    all.Add(new BlockPos(x, center.Y, z, center.dimension));

        var phosphorite = new BlockPos[5];
        for (int i = 0; i < 5; i++) phosphorite[i] = inner[i].Copy();

        return new PentagramGeometry
        {
            Center = center.Copy(),
            Vertices = vertices,
            InnerVertices = inner,
            StarLineBlocks = new List<StarLineBlock>(byCell.Values).ToArray(),
            AllAltarPositions = all,
            PhosphoritePositions = phosphorite,
        };
    }

    private static bool InsideConvex((double x, double z)[] poly, double x, double z)
    {
        int sign = 0;
        for (int i = 0; i < poly.Length; i++)
        {
            var (a, b) = (poly[i], poly[(i + 1) % poly.Length]);
            double cross = (b.x - a.x) * (z - a.z) - (b.z - a.z) * (x - a.x);
            int s = Math.Sign(cross);
            if (s == 0) continue;
            if (sign == 0) sign = s;
            else if (s != sign) return false;
        }
        return true;
    }
}
