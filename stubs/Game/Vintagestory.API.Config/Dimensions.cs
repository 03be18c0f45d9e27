// Plain stand-in for the game's dimension numbering: dimension 1 holds the mini-dimensions, each in
// its own 4096-block square cell, numbered row by row.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Config
{
    public static class Dimensions
    {
        public const int NormalWorld = 0;
        public const int MiniDimensions = 1;
        public const int SubDimensionSize = 4096;

        public static int SubDimensionIdForPos(int posX, int posZ) => (posZ / SubDimensionSize) * SubDimensionSize + posX / SubDimensionSize;

        /// <summary>Blocks in the mini-dimension layer do not tick on their own in the stand-in.</summary>
        public static bool ShouldNotTick(BlockPos pos, ICoreAPI api) => pos.dimension == MiniDimensions;
    }
}
