// Plain stand-in for the game's client weather.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class WeatherSystemClient : WeatherSystemBase
    {
        public float CloudLevelRel = 1;
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;
    }
}
