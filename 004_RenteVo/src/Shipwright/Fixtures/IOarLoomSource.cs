/*
 * Get-only loom state: a nullable anchor position and texture donor block, plus blade reach cells
 * and direction and ray indices.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Fixtures;

public interface IOarLoomSource
{
    BlockPos? LoomAnchorPos { get; }
    Block? LoomTextureDonor { get; }

    int BladeReachCells { get; }
    int BladeReachDirIndex { get; }
    int BladeReachRayIndex { get; }
}
