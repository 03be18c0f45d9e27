using Vintagestory.API.MathTools;

namespace Seamarks.Beacon;

public static class BeamState
{
    /// <summary>
    /// Returns 1 at or below DayFadeLow and 0 at or above DayFadeHigh, with a smoothstepped fall
    /// between; if high equals low, only the early returns apply.
    /// </summary>
    public static float DayFadeFactor(float dayLight)
    {
        float low = BeamTuning.DayFadeLow, high = BeamTuning.DayFadeHigh;
        if (dayLight <= low) return 1f;
        if (dayLight >= high) return 0f;
        return 1f - GameMath.SmoothStep((dayLight - low) / (high - low));
    }

    /// <summary>
    /// The beam's heading now: a mechanically driven rotating beam sweeps one full turn every
    /// RotationPeriodHours of game time since it was lit; otherwise it holds its set heading.
    /// </summary>
    public static float CurrentHeadingRad(BeaconInfo info, double nowTotalHours)
    {
        BeamProfile beam = BeaconArchetypeData.ByTier[(int)info.Tier].Beam;
        if (!info.MechanicalActive || beam.Pattern != BeamPattern.Rotating || beam.RotationPeriodHours <= 0f || info.IgnitedAtTotalHours < 0)
        {
            return info.HeadingRad;
        }
        double turns = (nowTotalHours - info.IgnitedAtTotalHours) / beam.RotationPeriodHours;
        return info.HeadingRad + (float)(turns % 1.0) * GameMath.TWOPI;
    }

    /// <summary>
    /// Fade for distant meshes: full up to LodStartBlocks, gone at LodEndBlocks. Example: start
    /// 100, end 200, distance 150 gives SmoothStep(0.5).
    /// </summary>
    public static float MeshLodFactor(double dist)
    {
        float start = BeamTuning.LodStartBlocks, end = BeamTuning.LodEndBlocks;
        if (dist <= start) return 1f;
        if (dist >= end) return 0f;
        float t = (float)((dist - start) / (end - start));
        return GameMath.SmoothStep(1f - t);
    }
}
