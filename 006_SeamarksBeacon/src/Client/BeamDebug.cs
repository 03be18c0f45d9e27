/*
 * Builds a multi-line diagnostic text for beacon beams. It covers daylight fade and fog
 * visibility, whether the dust gate is open, band counts before and after quality scaling, the
 * point-light summary from BeaconPointLights, and the nearest beacon's line from
 * DescribeNearestBeacon, all joined with newlines.
 */
using System;
using System.Collections.Generic;
using Seamarks.Beacon;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon.Client;

public sealed partial class BeamDebug
{
	private readonly SeamarksModSystem modSystem;

	private readonly ICoreClientAPI capi;

	private readonly BeaconPointLights pointLights;

	public BeamDebug(SeamarksModSystem modSystem, ICoreClientAPI capi, BeaconPointLights pointLights)
	{
		this.modSystem = modSystem;
		this.capi = capi;
		this.pointLights = pointLights;
	}

	public string Describe()
	{
		List<string> lines = new List<string>();
		float dayLightStrength = capi.World.Calendar.DayLightStrength;
		float dayFade = BeamState.DayFadeFactor(dayLightStrength);
		float blendedFogDensity = capi.Ambient.BlendedFogDensity;
		// Fog visibility is density times FogScale, clamped to 0..1.
		float fogVisibility = GameMath.Clamp(blendedFogDensity * BeamTuning.FogScale, 0f, 1f);
		lines.Add($"Env: dayLight={dayLightStrength:0.00}, beam dayFade={dayFade:0.00} (full at {BeamTuning.DayFadeLow:0.00}, gone by {BeamTuning.DayFadeHigh:0.00}), fogDensity={blendedFogDensity:0.0000} (x{BeamTuning.FogScale:0} = {fogVisibility:0.00} fog visibility).");
		// Dust counts as open only while the day fade is at least the particles' minimum beam
		// brightness.
		lines.Add($"Dust gate: {((dayFade >= BeaconBeamParticles.MinBeamBrightness) ? "open" : "closed")}, needs dayFade >= {BeaconBeamParticles.MinBeamBrightness:0.00}.");
		// Tuned band counts are clamped to 2..16 before quality scaling, the same way
		// BeamRenderer.BuildBands clamps them, so the numbers shown match the meshes that are
		// built.
		int unfocusedBands = Math.Clamp((int)BeamTuning.Unfocused.RadialBands, 2, 16);
		int focusedBands = Math.Clamp((int)BeamTuning.Focused.RadialBands, 2, 16);
		lines.Add($"Quality: detail={BeamQuality.DetailFactor:0.00} (particleLevel), bands no-lens {unfocusedBands} to {BeamQuality.RadialBands(unfocusedBands)} / lens {focusedBands} to {BeamQuality.RadialBands(focusedBands)}, " + $"dust={(BeamQuality.DustEnabled ? "on" : "off")}, dynLights={(BeamQuality.DynamicLightsEnabled ? "on" : "off")}.");
		lines.Add(pointLights.DescribeState());
		lines.Add(DescribeNearestBeacon());
		return string.Join("\n", lines);
	}
}
