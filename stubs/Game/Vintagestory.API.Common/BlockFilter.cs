// Plain stand-in for the game's ray-trace block filter.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public delegate bool BlockFilter(BlockPos pos, Block block);
}
