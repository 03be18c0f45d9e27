/*
 * Runs a breadth-first fill from a seed cell through open cells and sees the world only through
 * the caller's classify function. The fill stops early at the first OutOfRange neighbour or when
 * the interior grows past maxCells. After that, the wall kind, footprint, height and wall
 * thickness are tested in that order, and the first failing test sets the reason. Result measures
 * the interior as it stands when it is called, so failed results report the partial extent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Systems
{
    /// <summary>
    /// Flood fill of the open cells (air and passable) from the epicentre: the chamber is sealed when
    /// the fill never leaves the classified range, its walls are stone at least minWallThickness deep,
    /// its footprint fits maxFootprint and its height reaches minDepth.
    /// </summary>
    public static class ChamberFloodFill
    {
        /// <summary>
        /// Only the six face neighbours are followed, so open cells that touch only at an edge or
        /// corner are not joined.
        /// </summary>
        static readonly (int, int, int)[] Faces = { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) };

        public static ChamberProbeResult Run((int X, int Y, int Z) epicentre, Func<int, int, int, CellKind> classify,
            int maxCells, int maxFootprint, int minDepth, int minWallThickness)
        {
            var interior = new HashSet<(int X, int Y, int Z)>();
            ChamberProbeResult Result(ChamberFailureReason reason, bool enclosed, bool stone)
            {
                int fx = interior.Count == 0 ? 0 : interior.Max(c => c.X) - interior.Min(c => c.X) + 1;
                int fz = interior.Count == 0 ? 0 : interior.Max(c => c.Z) - interior.Min(c => c.Z) + 1;
                int depth = interior.Count == 0 ? 0 : interior.Max(c => c.Y) - interior.Min(c => c.Y) + 1;
                return new ChamberProbeResult { FailureReason = reason, IsEnclosed = enclosed, WallsAreStone = stone, Depth = depth,
                    FootprintX = fx, FootprintZ = fz, CellsVisited = interior.Count, InteriorCells = interior };
            }
            static bool Open(CellKind k) => k == CellKind.Air || k == CellKind.Passable;

            // The seed must be exactly Air; a Passable seed fails here even though Passable cells
            // can join the fill later.
            if (classify(epicentre.X, epicentre.Y, epicentre.Z) != CellKind.Air) return Result(ChamberFailureReason.SeedNotAir, false, false);
            var queue = new Queue<(int X, int Y, int Z)>();
            queue.Enqueue(epicentre); interior.Add(epicentre);
            bool stone = true;
            var walls = new List<((int X, int Y, int Z) cell, (int, int, int) dir)>();
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                foreach (var d in Faces)
                {
                    var n = (X: c.X + d.Item1, Y: c.Y + d.Item2, Z: c.Z + d.Item3);
                    var kind = classify(n.X, n.Y, n.Z);
                    // Reaching the edge of the classified range means the open space may go on
                    // beyond it, so the chamber counts as unsealed.
                    if (kind == CellKind.OutOfRange) return Result(ChamberFailureReason.Unsealed, false, stone);
                    if (Open(kind))
                    {
                        if (!interior.Add(n)) continue;
                        if (interior.Count > maxCells) return Result(ChamberFailureReason.CellCapExceeded, false, stone);
                        queue.Enqueue(n);
                    }
                    else
                    {
                        if (kind != CellKind.Stone) stone = false;
                        // Each wall cell is stored with the direction the fill was moving so the
                        // thickness check can step outward from it. The same cell may be stored
                        // more than once from different interior neighbours.
                        walls.Add((n, d));
                    }
                }
            }
            if (!stone) return Result(ChamberFailureReason.NonStoneWall, true, false);
            var r = Result(ChamberFailureReason.None, true, true);
            if (r.FootprintX > maxFootprint || r.FootprintZ > maxFootprint) return Result(ChamberFailureReason.TooWide, true, true);
            if (r.Depth < minDepth) return Result(ChamberFailureReason.TooShallow, true, true);
            // With minWallThickness 3, the two cells beyond each wall cell along its stored
            // direction must also be Stone. A value of 1 or less skips this check.
            foreach (var (cell, (dx, dy, dz)) in walls)
                for (int i = 1; i < minWallThickness; i++)
                    if (classify(cell.X + dx * i, cell.Y + dy * i, cell.Z + dz * i) != CellKind.Stone)
                        return Result(ChamberFailureReason.WallTooThin, true, true);
            return r;
        }
    }
}
