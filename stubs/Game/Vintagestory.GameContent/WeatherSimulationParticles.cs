// Plain stand-in for the game's weather particles: the rain height map shared by the weather particles (nothing is drawn).
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class WeatherSimulationParticles
    {
        public static int[,] lowResRainHeightMap = new int[16, 16];
        public static BlockPos centerPos = new BlockPos(0, 0, 0);
    }
}
