using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Fixtures;

public interface ISailMastSource
{
    BlockPos? MastAnchorPos { get; }
    bool IsMastRenderActive { get; }
    /// <summary>
    /// Number of cloth steps now set on the mast.
    /// </summary>
    int MastClothSteps { get; }
}
