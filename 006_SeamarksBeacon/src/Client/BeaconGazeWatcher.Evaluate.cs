using System;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon.Client;

public sealed partial class BeaconGazeWatcher
{
    /// <summary>
    /// Gazing means the lamp is within range, inside the 45 degree view cone, in sight and
    /// glaring toward the camera; a camera inside the lamp's own block always counts.
    /// </summary>
    private GazeCheck Evaluate(BeaconInfo info, Vec3d cameraPos, Vec3f viewVector)
    {
        Vec3d offset = OffsetFromCamera(info.Pos, cameraPos);
        double dist = offset.Length();
        bool inside = dist < 0.5;
        double cos = inside ? 1 : (offset.X * viewVector.X + offset.Y * viewVector.Y + offset.Z * viewVector.Z) / dist;
        double angleDeg = Math.Acos(Math.Clamp(cos, -1, 1)) * GameMath.RAD2DEG;
        bool withinRange = dist <= GazeRangeBlocks;
        bool withinCone = cos >= GazeMaxAngleCos;
        bool lineOfSight = HasLineOfSight(cameraPos, info.Pos);
        bool glare = BeaconVisibility.CloseGlareFactor(info, cameraPos, BeamState.CurrentHeadingRad(info, capi.World.Calendar.TotalHours), dist) > 0f;
        bool verdict = inside || (withinRange && withinCone && lineOfSight && glare);
        return new GazeCheck(dist, angleDeg, inside, withinRange, withinCone, lineOfSight, verdict, glare);
    }
}
