// Plain stand-in for the game's weather data reader: the wind speed the weather system holds.
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class WeatherDataReader
    {
        readonly WeatherSystemBase weather;
        public WeatherDataReader(WeatherSystemBase weather) { this.weather = weather; }
        public double GetWindSpeed(Vec3d pos) => weather.WindSpeed;
    }
}
