/*
 * Each frame, rebuilds the beam meshes when BeamTuning's geometry generation has moved on, then
 * draws each registered beacon whose tier has meshes. Each beam gets its band shells, spread
 * evenly around the current heading, clipped along its own direction, coloured per beam and faded
 * by distance LOD, daylight and ignition.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon.Client;

public sealed partial class BeamRenderer
{
	/// <summary>
	/// Draws every beam of each directional beacon the client knows, faded by its ignition ramp,
	/// the daylight and the distance.
	/// </summary>
	public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
	{
		BeaconClient? client = modSystem.Client;
		EntityPlayer? player = capi.World.Player?.Entity;
		if (client == null || player == null)
		{
			return;
		}
		// A geometry knob or the graphics detail changed since the meshes were built.
		if (lastGeometryGeneration != BeamTuning.GeometryGeneration)
		{
			// The rebuild runs before the daylight check, so meshes are brought up to date even on
			// frames that draw nothing.
			BuildMeshes();
		}
		float dayFade = BeamState.DayFadeFactor(capi.World.Calendar.DayLightStrength);
		if (dayFade <= 0f)
		{
			return;
		}
		IRenderAPI rapi = capi.Render;
		Vec3d cam = player.CameraPos;
		double nowHours = capi.World.Calendar.TotalHours;
		prog.Use();
		// Fog density is scaled by FogScale and clamped. With the default 20, density 0.02 gives
		// 0.4 and 0.05 or more gives 1.
		prog.Uniform("fogVisibility", GameMath.Clamp(capi.Ambient.BlendedFogDensity * BeamTuning.FogScale, 0f, 1f));
		prog.Uniform("occlusionSoftness", BeamTuning.OcclusionSoftness);
		foreach (BeaconClientRegistry.RenderBeacon rb in client.Registry.RenderBeacons())
		{
			BeaconInfo info = rb.Info;
			// A tier with no built meshes draws nothing.
			if (!meshesByTier.TryGetValue(info.Tier, out BeamMeshRefs refs))
			{
				continue;
			}
			BeaconArchetypeData archetype = BeaconArchetypeData.ByTier[(int)info.Tier];
			double lampX = info.Pos.X + 0.5, lampY = info.Pos.Y + archetype.BlipOffsetY, lampZ = info.Pos.Z + 0.5;
			double dist = cam.DistanceTo(new Vec3d(lampX, lampY, lampZ));
			// The three fades multiply, so LOD 0.5, day fade 0.8 and ignition fade 1 give 0.32.
			// Zero from any one skips the beacon.
			float lod = BeamState.MeshLodFactor(dist) * dayFade * rb.Fade;
			if (lod <= 0f)
			{
				continue;
			}
			BeamTuning.Look look = BeamTuning.ShapeFor(info.HasPrism);
			// A prism selects the focused bands, matching the focused look ShapeFor returns.
			MeshRef[] bands = info.HasPrism ? refs.FocusedBands : refs.UnfocusedBands;
			float heading = BeamState.CurrentHeadingRad(info, nowHours);
			// At least one beam is drawn and at most MaxBeamCount, whatever BeamCount holds.
			int count = Math.Clamp(info.BeamCount, 1, BEBehaviorBeaconBeam.MaxBeamCount);
			for (int k = 0; k < count; k++)
			{
				// Beams are spaced evenly: with three, they sit at the heading, plus 120 and plus
				// 240 degrees.
				float h = heading + k * GameMath.TWOPI / count;
				float clip = BeamClipFraction(info.Pos, lampX, lampY, lampZ, h, look.Length);
				BeamColor.Resolve(info, k, in archetype, out float r, out float g, out float b);
				// The lamp position is passed camera-relative, and the width as a ratio to
				// RefBeamWidthDeg.
				DrawShells(bands, look, rapi, (float)(lampX - cam.X), (float)(lampY - cam.Y), (float)(lampZ - cam.Z), h, lod, clip, info.BeamWidthDegOf(k) / RefBeamWidthDeg, r, g, b);
			}
		}
		prog.Stop();
	}
}
