/*
 * Scales beam detail from the client's particleLevel setting and reports whether dust and dynamic
 * lights are on. Until Init supplies the API, detail is 1, dust is off and dynamic lights count as
 * on.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace Seamarks.Beacon.Client;

public static class BeamQuality
{
	private static ICoreClientAPI? capi;

	public static float DetailFactor => (capi != null) ? GameMath.Clamp(capi.Settings.Int.Get("particleLevel", 100) / 100f, 0f, 1f) : 1f;

	public static int RadialBands(int tunedBands)
	{
		// Example: 8 tuned bands at particleLevel 50 gives round(4) = 4 bands. At level 0 the
		// result is clamped up to 2, and it never exceeds the tuned count.
		return GameMath.Clamp((int)MathF.Round(tunedBands * DetailFactor), 2, tunedBands);
	}

	public static bool DustEnabled => capi?.Settings.Int.Get("particleLevel", 100) > 0;

	public static float DustCountFactor => DetailFactor;

	public static bool DynamicLightsEnabled => capi == null || capi.Settings.Int.Get("maxDynamicLights", 0) > 0;

	public static void Init(ICoreClientAPI api)
	{
		capi = api;
		// Changing particleLevel invalidates beam geometry so that band meshes can be rebuilt at
		// the new detail.
		api.Settings.Int.AddWatcher("particleLevel", delegate
		{
			BeamTuning.InvalidateGeometry();
		});
	}
}
