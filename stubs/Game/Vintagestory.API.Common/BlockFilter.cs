// Plain stand-in for the game's block filter of ray traces.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public delegate bool BlockFilter(BlockPos pos, Block block);
}
