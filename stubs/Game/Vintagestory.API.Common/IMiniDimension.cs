// Plain stand-in for the game's mini-dimension: a block accessor over one sub-dimension slot that
// moves with its holder's position.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IMiniDimension : IBlockAccessor
    {
        EntityPos CurrentPos { get; set; }
        int subDimensionId { get; set; }
        void SetSubDimensionId(int id);
        void AdjustPosForSubDimension(BlockPos pos);
        BlockPos selectionTrackingOriginalPos { get; set; }
    }
}
