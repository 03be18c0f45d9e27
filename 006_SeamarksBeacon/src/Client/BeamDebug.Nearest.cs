/*
 * Builds a one-line debug report on the directional beacon nearest the camera. It scans every
 * registered beacon, measuring from the block centre, and reports stored and current heading,
 * rotation, beam count, prism and mesh LOD.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon.Client;

public sealed partial class BeamDebug
{
	/// <summary>
	/// Heading, sweep and LOD of the directional beacon nearest the camera.
	/// </summary>
	private string DescribeNearestBeacon()
	{
		BeaconClient? client = modSystem.Client;
		EntityPlayer? player = capi.World.Player?.Entity;
		if (client == null || player == null)
		{
			return "Nearest directional beacon: no local player.";
		}
		Vec3d cam = player.CameraPos;
		BeaconInfo? nearest = null;
		double nearestDist = double.MaxValue;
		foreach (BeaconInfo info in client.Registry.All.Values)
		{
			double dist = cam.DistanceTo(info.Pos.ToVec3d_Center());
			// Closer non-directional beacons are skipped. On equal distances the first one found
			// stays.
			if (BeaconArchetypeData.ByTier[(int)info.Tier].Beam.Directional && dist < nearestDist)
			{
				nearestDist = dist;
				nearest = info;
			}
		}
		if (nearest == null)
		{
			return $"Nearest directional beacon: none known ({client.Registry.All.Count} beacon(s) in the registry).";
		}
		float heading = BeamState.CurrentHeadingRad(nearest, capi.World.Calendar.TotalHours);
		// The stored heading prints raw, while the current one is wrapped into 0..360 by Mod, so
		// -30 degrees shows as 330.
		return $"Nearest directional beacon @ {nearest.Pos}: dist={nearestDist:0.0}, heading={nearest.HeadingRad * GameMath.RAD2DEG:0} deg, now={GameMath.Mod(heading * GameMath.RAD2DEG, 360f):0} deg, rotating={nearest.MechanicalActive}, beams={nearest.BeamCount}, prism={nearest.HasPrism}, LOD={BeamState.MeshLodFactor(nearestDist):0.00}.";
	}
}
