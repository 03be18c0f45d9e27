// Plain stand-in for the game's weather: precipitation everywhere is what the host's `rain` line set.
// Each side runs its own (WeatherSystemServer, WeatherSystemClient).
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public abstract class WeatherSystemBase : ModSystem
    {
        public float Precipitation;
        public float WindSpeed;
        public WeatherDataReader WeatherDataSlowAccess => new WeatherDataReader(this);
        public float GetPrecipitation(Vec3d pos) => Precipitation;
        public float GetPrecipitation(BlockPos pos, double totalDays, ClimateCondition conds) => Precipitation;
    }
}
