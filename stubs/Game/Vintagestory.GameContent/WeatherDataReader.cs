// Plain stand-in for the game's weather data reader: the wind speed the weather system holds.
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class WeatherDataReader : WeatherDataReaderBase
    {
        readonly WeatherSystemBase weather;
        public WeatherDataReader(WeatherSystemBase weather) : base(null) { this.weather = weather; }
        public virtual double GetWindSpeed(Vec3d pos) => weather.WindSpeed;
    }
}
