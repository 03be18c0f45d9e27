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

	private readonly HashSet<BlockPos> keep = new HashSet<BlockPos>();

	private readonly List<BlockPos> stale = new List<BlockPos>();

	public BeaconPointLights(SeamarksModSystem modSystem, ICoreClientAPI capi)
	{
		this.modSystem = modSystem;
		this.capi = capi;
		listenerId = capi.Event.RegisterGameTickListener(OnTick, 20);
	}

	/// <summary>
	/// Each beam gets two lights: one straight out at the offset, one tilted down by the pitch,
	/// giving a lit spot beneath the sweep.
	/// </summary>
	private void UpdateLights(BeaconInfo info, in BeaconArchetypeData archetype, float baseHeading, float brightnessFactor)
	{
		// Beam count is held to 1..3; beams are spread evenly, e.g. 3 beams are 120 degrees apart.
		int num = Math.Clamp(info.BeamCount, 1, 3);
		int num2 = num * 2;
		// The light array is rebuilt only when the beam count changed; old lights are removed from
		// the renderer first so none stay orphaned.
		if (!lights.TryGetValue(info.Pos, out var value) || value.Length != num2)
		{
			if (value != null)
			{
				BeaconPointLight[] array = value;
				foreach (BeaconPointLight light in array)
				{
					capi.Render.RemovePointLight(light);
				}
			}
			value = new BeaconPointLight[num2];
			for (int j = 0; j < num2; j++)
			{
				value[j] = new BeaconPointLight();
				capi.Render.AddPointLight(value[j]);
			}
			lights[info.Pos] = value;
		}
		float num3 = BeamTuning.PointLightBrightness * brightnessFactor;
		float num4 = BeamTuning.PointLightOffset;
		float num5 = BeamTuning.PointLightDownPitch * ((float)Math.PI / 180f);
		float num6 = num4 * MathF.Cos(num5);
		float num7 = num4 * MathF.Sin(num5);
		double x = (double)info.Pos.X + 0.5;
		double num8 = (double)info.Pos.Y + archetype.BlipOffsetY;
		double num9 = (double)info.Pos.Z + 0.5;
		float num10 = (float)Math.PI * 2f / (float)num;
		for (int k = 0; k < num; k++)
		{
			float num11 = baseHeading + (float)k * num10;
			float num12 = MathF.Sin(num11);
			float num13 = MathF.Cos(num11);
			BeamColor.Resolve(info, k, in archetype, out var r, out var g, out var b);
			// The resolved colour is stored in reversed channel order, blue first.
			float num14 = b * num3;
			float num15 = g * num3;
			float num16 = r * num3;
			BeaconPointLight beaconPointLight = value[k * 2];
			beaconPointLight.Color.Set(num14, num15, num16);
			beaconPointLight.Pos.Set(x + (double)(num12 * num4), num8, num9 + (double)(num13 * num4));
			BeaconPointLight beaconPointLight2 = value[k * 2 + 1];
			beaconPointLight2.Color.Set(num14, num15, num16);
			beaconPointLight2.Pos.Set(x + (double)(num12 * num6), num8 - (double)num7, num9 + (double)(num13 * num6));
		}
	}

	/// <summary>
	/// Removes lights for every beacon not listed in keep; stale keys are gathered first because
	/// the dictionary cannot be changed while enumerating it.
	/// </summary>
	private void PruneExcept()
	{
		stale.Clear();
		foreach (BlockPos key in lights.Keys)
		{
			if (!keep.Contains(key))
			{
				stale.Add(key);
			}
		}
		foreach (BlockPos item in stale)
		{
			BeaconPointLight[] array = lights[item];
			foreach (BeaconPointLight light in array)
			{
				capi.Render.RemovePointLight(light);
			}
			lights.Remove(item);
		}
	}

	private void RemoveAll()
	{
		if (lights.Count == 0)
		{
			return;
		}
		foreach (BeaconPointLight[] value in lights.Values)
		{
			BeaconPointLight[] array = value;
			foreach (BeaconPointLight light in array)
			{
				capi.Render.RemovePointLight(light);
			}
		}
		lights.Clear();
	}

	public string DescribeState()
	{
		int num = 0;
		foreach (BeaconPointLight[] value in lights.Values)
		{
			num += value.Length;
		}
		int maxDynamicLights = ClientSettings.MaxDynamicLights;
		// Night factor is the inverse of daylight strength, held to 0..1.
		float num2 = GameMath.Clamp(1f - capi.World.Calendar.DayLightStrength, 0f, 1f);
		string text = ((maxDynamicLights <= 0) ? " -- DYNAMIC LIGHTS ARE OFF: raise Settings / Graphics / Dynamic Lights above zero or the sweeping light can never render." : "");
		return $"Beacon point lights: {num} active across {lights.Count} beacon(s), MaxDynamicLights={maxDynamicLights}{text}, nightFactor={num2:0.00} (gate {0.05f}), registryBeacons={modSystem.Client?.Registry.All.Count ?? 0}.";
	}

	public void Dispose()
	{
		capi.Event.UnregisterGameTickListener(listenerId);
		RemoveAll();
		GC.SuppressFinalize(this);
	}
}
