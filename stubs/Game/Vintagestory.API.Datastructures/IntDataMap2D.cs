// Plain stand-in for the game's square per-region data maps (climate, forest): packed ints, sampled by position.
namespace Vintagestory.API.Datastructures
{
    public class IntDataMap2D
    {
        public int[] Data = new int[0];
        public int Size;
        public int GetUnpaddedColorLerpedForNormalizedPos(float x, float z) => Data[(int)(z * (Size - 1)) * Size + (int)(x * (Size - 1))];
    }
}
