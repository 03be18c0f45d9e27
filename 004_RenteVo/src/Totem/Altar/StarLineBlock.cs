/*
 * Mutable per-block record: position, line angle and index, an intersection flag, and two pairs of
 * line angle and trench offset.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Totem.Altar;

public class StarLineBlock
{
    public BlockPos Position;

    public float LineAngle;

    public int LineIndex;

    public bool IsIntersection;

    public float TrenchOffsetVoxels;

    public float SecondLineAngle;

    public float SecondTrenchOffsetVoxels;
}
