// Plain stand-in for the game's dimension numbering: dimension 1 holds the mini-dimensions, each in its
// own 16384-block slot of a 4096-wide grid (slot origin 8192 + index * 16384, as the parts compute it).
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Config
{
    public static class Dimensions
    {
        public const int MiniDimensions = 1;
        public static int SubDimensionIdForPos(int x, int z) => (z / 16384) * 4096 + x / 16384;
        public static bool ShouldNotTick(BlockPos pos, ICoreAPI api) => false;
    }
}
