using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>What the chamber flood fill found; FailureReason None means a sealed stone chamber.</summary>
    public sealed class ChamberProbeResult
    {
        public ChamberFailureReason FailureReason { get; init; }
        public bool IsEnclosed { get; init; }
        public bool WallsAreStone { get; init; }
        public int Depth { get; init; }
        public int FootprintX { get; init; }
        public int FootprintZ { get; init; }
        public int CellsVisited { get; init; }
        public IReadOnlySet<(int X, int Y, int Z)> InteriorCells { get; init; } = new HashSet<(int, int, int)>();
    }
}
