// Plain stand-in for the game's weather system: one precipitation level for the whole world (0 = dry).
using Vintagestory.API.MathTools;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public abstract class WeatherSystemBase : ModSystem
    {
        public float Precipitation;
        public float GetPrecipitation(Vec3d pos) => Precipitation;
    }
}
