// Plain stand-in for the game's flowing-liquid block interface: whether the liquid stands still and how fast it flows.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IBlockFlowing
    {
        bool IsStill { get; }
        float FlowRate(BlockPos pos);
    }
}
