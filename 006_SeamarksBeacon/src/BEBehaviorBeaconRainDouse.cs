/*
 * While the beacon burns on the server, it checks once a second whether the beacon is open to the
 * sky in precipitation and, if so, may put it out at random; OnBurnStateChanged starts and stops
 * this check.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Seamarks.Beacon;

public class BEBehaviorBeaconRainDouse : BEBehaviorBeacon, IBeaconBurnListener
{
    public BEBehaviorBeaconRainDouse(BlockEntity blockentity) : base(blockentity) { }

    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);
        // The weather system is fetched only on the server, and CheckRain treats a missing one as
        // zero precipitation.
        if (api.Side == EnumAppSide.Server)
            weatherSystem = api.ModLoader.GetModSystem<WeatherSystemBase>();
    }

    private WeatherSystemBase weatherSystem;
    private long rainListenerId;

    public void OnBurnStateChanged(bool burning)
    {
        if (Api?.Side != EnumAppSide.Server) return;
        ReconcileListener(ref rainListenerId, burning, CheckRain);
    }

    private readonly Vec3d checkPos = new();

    private void CheckRain(float dt)
    {
        if (!Beacon.IsBurning) return;
        // A rain-map height above the beacon's Y means a block overhead shelters it.
        if (Api.World.BlockAccessor.GetRainMapHeightAt(Pos.X, Pos.Z) > Pos.Y) return;

        checkPos.Set(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5);
        double rain = weatherSystem?.GetPrecipitation(checkPos) ?? 0f;
        // For example, a precipitation of 0.5 gives a 10% chance per check, while 0.05 or less
        // never puts the beacon out.
        if (rain > 0.05 && Api.World.Rand.NextDouble() < rain / 5)
            Beacon.Extinguish();
    }
}
