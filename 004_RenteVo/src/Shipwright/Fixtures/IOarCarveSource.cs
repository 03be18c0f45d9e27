/*
 * Get-only oar carve state: a nullable anchor position, a render flag, rotation and outboard
 * direction indices, blade reach values, and last stroke time in seconds.
 */
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Fixtures;

public interface IOarCarveSource
{
    BlockPos? CarveAnchorPos { get; }
    bool IsCarveRenderActive { get; }
    int CarvePlacementRotation { get; }
    int CarveOutboardDirIndex { get; }
    int BladeReachCells { get; }
    int BladeReachDirIndex { get; }
    int BladeReachRayIndex { get; }
    double CarveLastStrokeTimeSeconds { get; }
}
