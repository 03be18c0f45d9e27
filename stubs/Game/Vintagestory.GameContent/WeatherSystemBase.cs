// Plain stand-in for the game's weather: precipitation everywhere is what the host's `rain` line set.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class WeatherSystemBase : ModSystem
    {
        public float Precipitation;
        public double GetPrecipitation(Vec3d pos) => Precipitation;
    }
}
