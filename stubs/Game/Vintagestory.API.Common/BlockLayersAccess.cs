// Plain stand-in for the game's block layer numbers passed to GetBlock/GetBlockOrNull.
namespace Vintagestory.API.Common
{
    public static class BlockLayersAccess
    {
        public const int Default = 0;
        public const int Solid = 1;
        public const int Fluid = 2;
        public const int MostSolid = 3;
        public const int FluidOrSolid = 4;
    }
}
