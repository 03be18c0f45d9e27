// Plain stand-in for the game's weather particles: rain and snow properties with the low-resolution rain height map around a centre.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class WeatherParticleProps : SimpleParticleProperties
    {
        public int[,] lowResRainHeightMap;
        public BlockPos centerPos;
    }
}
