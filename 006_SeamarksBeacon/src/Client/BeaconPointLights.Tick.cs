using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon.Client;

public sealed partial class BeaconPointLights
{
	/// <summary>
	/// At night, keeps two lights per beam on every directional beacon the client knows, following
	/// the sweep; by day or with dynamic lights off there are none.
	/// </summary>
	private void OnTick(float dt)
	{
		BeaconClient? client = modSystem.Client;
		float dayLight = capi.World.Calendar.DayLightStrength;
		float nightFactor = GameMath.Clamp(1f - dayLight, 0f, 1f);
		if (client == null || !BeamQuality.DynamicLightsEnabled || nightFactor < MinNightFactor)
		{
			RemoveAll();
			return;
		}
		double nowHours = capi.World.Calendar.TotalHours;
		keep.Clear();
		foreach (BeaconClientRegistry.RenderBeacon rb in client.Registry.RenderBeacons())
		{
			BeaconInfo info = rb.Info;
			BeaconArchetypeData archetype = BeaconArchetypeData.ByTier[(int)info.Tier];
			if (!archetype.Beam.Directional)
			{
				continue;
			}
			UpdateLights(info, in archetype, BeamState.CurrentHeadingRad(info, nowHours), rb.Fade * nightFactor * BeamState.DayFadeFactor(dayLight));
			keep.Add(info.Pos);
		}
		PruneExcept();
	}
}
