// Plain stand-in for the game's flowing liquids: whether a liquid block is still, how fast and which way it pushes.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IBlockFlowing
    {
        bool IsStill { get; }
        float FlowRate(BlockPos pos);
        FastVec3f GetPushVector(BlockPos pos);
    }
}
