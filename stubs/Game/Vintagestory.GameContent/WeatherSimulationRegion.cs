// Plain stand-in for the game's weather simulation of one map region: the pattern and event it runs.
namespace Vintagestory.GameContent
{
    public class WeatherSimulationRegion
    {
        public string PatternCode, EventCode;
        public WeatherEvent CurWeatherEvent;
        public bool SetWeatherPattern(string code, bool instant) { PatternCode = code; return true; }
        public bool SetWeatherEvent(string code, bool instant) { EventCode = code; CurWeatherEvent = new WeatherEvent(); return true; }
        public void TickEvery25ms(float dt) { }
    }
}
