// Plain stand-in for the game's server weather: lightning flashes are counted and announced to listeners,
// nothing strikes.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class WeatherSystemServer : WeatherSystemBase
    {
        public int LightningFlashes;
        public System.Collections.Generic.Dictionary<long, WeatherSimulationRegion> weatherSimByMapRegion = new();
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
        public event System.Action<Vec3d> OnLightningImpact;
        public void SpawnLightningFlash(Vec3d pos) { LightningFlashes++; OnLightningImpact?.Invoke(pos); }
    }
}
