using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Celestial;

/// <summary>Turns sky motion into game hours: time to the next sunrise and the length of sky rotations.</summary>
public static class CelestialTiming
{
    /// <summary>
    /// Game hours until the sun next climbs past <paramref name="sunYThreshold"/> at this position;
    /// 0 when it never crosses from below within a day.
    /// </summary>
    public static float GameHoursUntilNextSunrise(IGameCalendar calendar, Vec3d pos, float sunYThreshold)
    {
        double totalDaysNow = calendar.TotalDays;
        float hoursPerDay = System.Math.Max(1f, calendar.HoursPerDay);
        return SkyClock.HoursUntilCrossing(h => calendar.GetSunPosition(pos, totalDaysNow + h / hoursPerDay).Y,
            hoursPerDay, sunYThreshold, upward: true);
    }

    /// <summary>
    /// Game hours the sky takes to turn the given number of rotations. The sidereal angle advances
    /// by one turn per day less one turn per year (see SkyMath.SiderealAngle); infinity stays infinity.
    /// </summary>
    public static float RotationsToGameHours(IGameCalendar calendar, float rotations)
    {
        if (float.IsInfinity(rotations)) return rotations;
        double turnsPerDay = 1.0 - 1.0 / System.Math.Max(1, calendar.DaysPerYear);
        return (float)(rotations * System.Math.Max(1f, calendar.HoursPerDay) / turnsPerDay);
    }
}
