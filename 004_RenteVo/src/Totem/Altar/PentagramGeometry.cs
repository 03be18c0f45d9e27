using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RenteVo.Totem.Altar;

/// <summary>
/// The altar's five-pointed star on the floor: outer vertices (the star's points), inner vertices
/// (where the lines cross, the phosphorite slots), the blocks each star line passes through, and
/// every floor block inside the star's outline.
/// </summary>
public sealed class PentagramGeometry
{
    public BlockPos Center { get; init; }
    public BlockPos[] Vertices { get; init; }
    public BlockPos[] InnerVertices { get; init; }
    public StarLineBlock[] StarLineBlocks { get; init; }
    public List<BlockPos> AllAltarPositions { get; init; }
    public BlockPos[] PhosphoritePositions { get; init; }
}
