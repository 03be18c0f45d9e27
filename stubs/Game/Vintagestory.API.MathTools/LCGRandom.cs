// Plain stand-in for the game's seeded position random: the same world seed and position give the same numbers.
namespace Vintagestory.API.MathTools
{
    public class LCGRandom
    {
        long worldSeed, currentSeed;
        public void SetWorldSeed(long seed) => worldSeed = seed;
        public void InitPositionSeed(int x, int z) => currentSeed = unchecked(worldSeed * 6364136223846793005L + x * 1442695040888963407L + z * 2862933555777941757L);
        public int NextInt(int max)
        {
            currentSeed = unchecked(currentSeed * 6364136223846793005L + 1442695040888963407L);
            int r = (int)((currentSeed >> 33) % max);
            return r < 0 ? r + max : r;
        }
    }
}
