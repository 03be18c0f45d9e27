/*
 * Keeps dynamic point lights for beacon beams, two per beam. One light sits straight out from the
 * block center along the beam's heading, and one sits lower at a downward pitch, both tinted with
 * the beam's color. Light arrays are stored by block position. UpdateLights rebuilds a beacon's
 * array whenever its light count changes, PruneExcept drops every position not in the keep set,
 * and RemoveAll clears them all. The constructor registers OnTick to run every 20 ms, and Dispose
 * unregisters it before removing every light from the renderer.
 */
using System;
using System.Collections.Generic;
using Seamarks.Beacon;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace Seamarks.Beacon.Client;

public sealed partial class BeaconPointLights : IDisposable
{
	private sealed class BeaconPointLight : IPointLight
	{
		public Vec3f Color { get; set; } = new Vec3f();

		public Vec3d Pos { get; set; } = new Vec3d();
	}

	private const float MinNightFactor = 0.05f;

	private const int LightsPerBeam = 2;

	private const int MaxBeamCount = 3;

	private readonly SeamarksModSystem modSystem;

	private readonly ICoreClientAPI capi;

	private readonly long listenerId;

	private readonly Dictionary<BlockPos, BeaconPointLight[]> lights = new Dictionary<BlockPos, BeaconPointLight[]>();

	/// <summary>
	/// keep and stale are reused on each prune instead of being allocated anew.
	/// </summary>
	private readonly HashSet<BlockPos> keep = new HashSet<BlockPos>();

	private readonly List<BlockPos> stale = new List<BlockPos>();

	public BeaconPointLights(SeamarksModSystem modSystem, ICoreClientAPI capi)
	{
		this.modSystem = modSystem;
		this.capi = capi;
		listenerId = capi.Event.RegisterGameTickListener(OnTick, 20);
	}

	private void UpdateLights(BeaconInfo info, in BeaconArchetypeData archetype, float baseHeading, float brightnessFactor)
	{
		// BeamCount is clamped to 1..3, so 0 gives one beam and 5 gives three. At two lights per
		// beam, that yields 2 to 6 lights.
		int beamCount = Math.Clamp(info.BeamCount, 1, MaxBeamCount);
		int lightCount = beamCount * LightsPerBeam;
		// A missing array or one of the wrong length is replaced. The old lights are removed from
		// the renderer first so that none stay registered once they drop out of the dictionary.
		if (!lights.TryGetValue(info.Pos, out var beamLights) || beamLights.Length != lightCount)
		{
			if (beamLights != null)
			{
				foreach (BeaconPointLight light in beamLights)
				{
					capi.Render.RemovePointLight(light);
				}
			}
			beamLights = new BeaconPointLight[lightCount];
			for (int j = 0; j < lightCount; j++)
			{
				beamLights[j] = new BeaconPointLight();
				capi.Render.AddPointLight(beamLights[j]);
			}
			lights[info.Pos] = beamLights;
		}
		float brightness = BeamTuning.PointLightBrightness * brightnessFactor;
		float offset = BeamTuning.PointLightOffset;
		// The pitch converts from degrees to radians. The down light then reaches offset·cos
		// horizontally and drops offset·sin vertically, so its straight-line distance from the
		// lamp stays equal to offset.
		float downPitch = BeamTuning.PointLightDownPitch * ((float)Math.PI / 180f);
		float downOffset = offset * MathF.Cos(downPitch);
		float downDrop = offset * MathF.Sin(downPitch);
		double centerX = info.Pos.X + 0.5;
		double lightY = info.Pos.Y + archetype.BlipOffsetY;
		double centerZ = info.Pos.Z + 0.5;
		// Beams are spread evenly around the circle. With three beams they sit 120° apart from
		// baseHeading.
		float beamSpacing = (float)Math.PI * 2f / beamCount;
		for (int k = 0; k < beamCount; k++)
		{
			float heading = baseHeading + k * beamSpacing;
			float sin = MathF.Sin(heading);
			float cos = MathF.Cos(heading);
			BeamColor.Resolve(info, k, in archetype, out var r, out var g, out var b);
			float blue = b * brightness;
			float green = g * brightness;
			float red = r * brightness;
			// Slot layout: index k·2 holds beam k's straight light and k·2+1 holds its down light.
			BeaconPointLight straightLight = beamLights[k * LightsPerBeam];
			straightLight.Color.Set(blue, green, red);
			// A heading of 0 gives sin 0 and cos 1, which places the light offset blocks toward +Z
			// from the center.
			straightLight.Pos.Set(centerX + (double)(sin * offset), lightY, centerZ + (double)(cos * offset));
			BeaconPointLight downLight = beamLights[k * LightsPerBeam + 1];
			downLight.Color.Set(blue, green, red);
			downLight.Pos.Set(centerX + (double)(sin * downOffset), lightY - (double)downDrop, centerZ + (double)(cos * downOffset));
		}
	}

	private void PruneExcept()
	{
		// Stale keys are collected before removal, because removing entries while enumerating the
		// dictionary's Keys would throw.
		stale.Clear();
		foreach (BlockPos key in lights.Keys)
		{
			if (!keep.Contains(key))
			{
				stale.Add(key);
			}
		}
		foreach (BlockPos pos in stale)
		{
			foreach (BeaconPointLight light in lights[pos])
			{
				capi.Render.RemovePointLight(light);
			}
			lights.Remove(pos);
		}
	}

	private void RemoveAll()
	{
		if (lights.Count == 0)
		{
			return;
		}
		foreach (BeaconPointLight[] beamLights in lights.Values)
		{
			foreach (BeaconPointLight light in beamLights)
			{
				capi.Render.RemovePointLight(light);
			}
		}
		lights.Clear();
	}

	/// <summary>
	/// Reports the total light count, the dynamic-light setting and the night factor (one minus
	/// daylight strength, clamped 0..1). A warning is appended when the setting is zero or below.
	/// </summary>
	public string DescribeState()
	{
		int lightCount = 0;
		foreach (BeaconPointLight[] beamLights in lights.Values)
		{
			lightCount += beamLights.Length;
		}
		int maxDynamicLights = ClientSettings.MaxDynamicLights;
		float nightFactor = GameMath.Clamp(1f - capi.World.Calendar.DayLightStrength, 0f, 1f);
		string dynamicLightsWarning = ((maxDynamicLights <= 0) ? " -- DYNAMIC LIGHTS ARE OFF: raise Settings / Graphics / Dynamic Lights above zero or the sweeping light can never render." : "");
		return $"Beacon point lights: {lightCount} active across {lights.Count} beacon(s), MaxDynamicLights={maxDynamicLights}{dynamicLightsWarning}, nightFactor={nightFactor:0.00} (gate {MinNightFactor}), registryBeacons={modSystem.Client?.Registry.All.Count ?? 0}.";
	}

	public void Dispose()
	{
		capi.Event.UnregisterGameTickListener(listenerId);
		RemoveAll();
		GC.SuppressFinalize(this);
	}
}
