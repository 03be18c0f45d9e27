// Plain stand-in for the game's block layer selectors (which layer a block read or write uses).
namespace Vintagestory.API.Common
{
    public static class BlockLayersAccess
    {
        public const int Default = 0;
        public const int Solid = 1;
        public const int Fluid = 2;
        public const int FluidOrSolid = 3;
        public const int MostSolid = 4;
        public const int SolidBlocks = 5;
    }
}
