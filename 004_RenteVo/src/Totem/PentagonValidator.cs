/*
 * Orders the five marker positions by angle around their centroid, then measures each side and
 * inner angle on the X/Z plane and reports the first side or angle out of tolerance.
 * GetInteriorBlocks reuses the same ordering and tests each cell of the vertices' bounding box
 * against all five edges. The vertices' Y values are ignored throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;

namespace RenteVo.Totem;

/// <summary>
/// Checks five marker blocks for a near-regular pentagon on the ground: taken in order around
/// their centre, every side within 25% of the mean side and every inner angle within 15 degrees of
/// 108. Also lists the ground blocks inside it.
/// </summary>
public static class PentagonValidator
{
    private const double SIDE_TOLERANCE = 0.25;
    private const double ANGLE_TOLERANCE_DEG = 15;

    public sealed class ValidationResult
    {
        public bool IsValid { get; init; }
        public string Reason { get; init; }
        public double[] SideLengths { get; init; } = Array.Empty<double>();
        public double[] InteriorAngles { get; init; } = Array.Empty<double>();
    }

    private static BlockPos[] Ordered(BlockPos[] vertices)
    {
        double cx = vertices.Average(v => v.X), cz = vertices.Average(v => v.Z);
        // Sorting by the bearing from the centroid puts shuffled input into one consistent
        // counter-clockwise order on the X/Z plane, which the side, angle and inside tests all
        // rely on.
        return vertices.OrderBy(v => Math.Atan2(v.Z - cz, v.X - cx)).ToArray();
    }

    public static ValidationResult Validate(BlockPos[] vertices)
    {
        if (vertices == null || vertices.Length != 5)
            return new ValidationResult { Reason = "need exactly 5 vertices, got " + (vertices?.Length ?? 0) };
        var v = Ordered(vertices);
        var sides = new double[5];
        var angles = new double[5];
        for (int i = 0; i < 5; i++)
        {
            // For vertex b, a is the previous vertex and c the next one; sides[i] is the distance
            // from b to c.
            BlockPos a = v[(i + 4) % 5], b = v[i], c = v[(i + 1) % 5];
            sides[i] = Math.Sqrt((c.X - b.X) * (c.X - b.X) + (c.Z - b.Z) * (c.Z - b.Z));
            double a1 = Math.Atan2(a.Z - b.Z, a.X - b.X), a2 = Math.Atan2(c.Z - b.Z, c.X - b.X);
            // The raw difference of the two bearings can exceed 180 degrees; folding it keeps the
            // angle in 0 to 180, e.g. a raw 250 becomes 110.
            double deg = Math.Abs(a1 - a2) * 180 / Math.PI;
            angles[i] = deg > 180 ? 360 - deg : deg;
        }
        double mean = sides.Average();
        string reason = null;
        for (int i = 0; i < 5 && reason == null; i++)
        {
            // With a mean side of 10, sides from 7.5 to 12.5 pass; a zero mean, with all vertices
            // on one spot, fails at once. Sides are checked before angles, and the loop stops at
            // the first failure, so only one reason is reported.
            if (mean <= 0 || Math.Abs(sides[i] - mean) > mean * SIDE_TOLERANCE)
                reason = $"side {i + 1} is {sides[i]:F1} blocks, mean {mean:F1} (allowed +-{SIDE_TOLERANCE * 100:F0}%)";
            else if (Math.Abs(angles[i] - 108) > ANGLE_TOLERANCE_DEG)
                reason = $"angle {i + 1} is {angles[i]:F0} deg (need 108 +-{ANGLE_TOLERANCE_DEG:F0})";
        }
        return new ValidationResult { IsValid = reason == null, Reason = reason, SideLengths = sides, InteriorAngles = angles };
    }

    /// <summary>Blocks at height y whose middle lies inside the pentagon (the vertices themselves excluded).</summary>
    public static List<BlockPos> GetInteriorBlocks(BlockPos[] vertices, int y)
    {
        var result = new List<BlockPos>();
        if (vertices == null || vertices.Length != 5) return result;
        var v = Ordered(vertices);
        // Only the bounding box of the vertices is scanned, so cells outside it are never tested.
        for (int x = v.Min(p => p.X); x <= v.Max(p => p.X); x++)
            for (int z = v.Min(p => p.Z); z <= v.Max(p => p.Z); z++)
            {
                // Vertex cells are skipped so the markers themselves are never returned.
                if (v.Any(p => p.X == x && p.Z == z)) continue;
                bool inside = true;
                for (int i = 0; i < 5 && inside; i++)
                {
                    BlockPos a = v[i], b = v[(i + 1) % 5];
                    // This is the cross product of edge a to b with the vector to the cell centre.
                    // With the counter-clockwise order, a cell is inside when it lies on the
                    // non-negative side of all five edges, so cells exactly on an edge count.
                    inside = (b.X - a.X) * (z + 0.5 - (a.Z + 0.5)) - (b.Z - a.Z) * (x + 0.5 - (a.X + 0.5)) >= 0;
                }
                if (inside) result.Add(new BlockPos(x, y, z));
            }
        return result;
    }
}
