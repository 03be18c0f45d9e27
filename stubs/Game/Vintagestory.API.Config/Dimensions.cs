// Plain stand-in for the game's dimension numbering: dimension 1 holds the mini-dimensions, each in
// its own 16384-block slot of a 4096-wide grid (slot origin 8192 + index * 16384, as the ship code
// computes it).
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Config
{
    public static class Dimensions
    {
        public const int NormalWorld = 0;
        public const int MiniDimensions = 1;

        public static int SubDimensionIdForPos(int posX, int posZ) => (posZ / 16384) * 4096 + posX / 16384;

        /// <summary>Blocks in the mini-dimension layer do not tick on their own in the stand-in.</summary>
        public static bool ShouldNotTick(BlockPos pos, ICoreAPI api) => pos.dimension == MiniDimensions;
    }
}
