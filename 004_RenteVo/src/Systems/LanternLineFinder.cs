using System.Collections.Generic;

namespace RenteVo.Systems;

/// <summary>
/// Pure aligned-lantern pairing helper. Given two outer lantern positions and a set of inner
/// block positions, detects whether the outers are symmetric about the inner (i.e. outer1 and
/// outer2 form a straight line through the inner block). Axis-aligned only — pitched lines where
/// the inner is off-axis are rejected. Pure (no API / state) so it's testable without Vintage Story mocks.
/// </summary>
public static class LanternLineFinder
{
    public static CollinearTriple? FindTriple(
        IReadOnlyList<(int X, int Y, int Z)>? outerPositions,
        IReadOnlySet<(int X, int Y, int Z)>? innerPositions)
    {
        // Returns the first matching pair in list order, so with several valid lines the earliest
        // outer index wins; a null or short list yields null.
        if (outerPositions == null || outerPositions.Count < 2) return null;
        if (innerPositions == null || innerPositions.Count < 1) return null;

        // O(n^2) over outer pairs.
        for (int i = 0; i < outerPositions.Count; i++)
        {
            var p1 = outerPositions[i];
            for (int j = i + 1; j < outerPositions.Count; j++)
            {
                var p2 = outerPositions[j];
                // Differences per axis. Exactly one must be non-zero for axis-alignment.
                int dx = p2.X - p1.X, dy = p2.Y - p1.Y, dz = p2.Z - p1.Z;
                int nonZeroAxes = (dx != 0 ? 1 : 0) + (dy != 0 ? 1 : 0) + (dz != 0 ? 1 : 0);
                if (nonZeroAxes != 1) continue; // Not axis-aligned → skip.

                // Only one axis is non-zero, so this sum is the signed distance along it, e.g.
                // (2,0,-4) to (2,0,2) gives 6.
                int sum = dx + dy + dz;
                if (sum % 2 != 0) continue; // Inner at half-integer coord → geometrically impossible.

                // The sum is even here, so halving is exact; for the example the midpoint is
                // (2,0,-1).
                int mx = p1.X + dx / 2, my = p1.Y + dy / 2, mz = p1.Z + dz / 2;
                if (!innerPositions.Contains((mx, my, mz))) continue; // Not symmetric about an inner block.

                // Axis is 0 for X, 1 for Y, 2 for Z.
                int axis = dx != 0 ? 0 : (dy != 0 ? 1 : 2);
                // Order A and B so A is the lantern with the smaller coordinate along the varying axis.
                bool aFirst = sum > 0;
                return new CollinearTriple(
                    A: aFirst ? p1 : p2,
                    Mid: (mx, my, mz),
                    B: aFirst ? p2 : p1,
                    Axis: axis);
            }
        }
        return null;
    }
}
