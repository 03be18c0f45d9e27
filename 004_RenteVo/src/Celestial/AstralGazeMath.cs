using System;

namespace RenteVo.Celestial;

/// <summary>
/// The pure geometry of the astral gaze test — angles between unit vectors and
/// cone containment.
/// </summary>
/// <remarks>
/// The dot product is clamped to [-1, 1] before <see cref="Math.Acos"/>, so a tiny float overshoot
/// past ±1 reads 0° or 180° instead of NaN. Computed in double precision.
/// </remarks>
public static class AstralGazeMath
{
    private const double DegToRad = Math.PI / 180.0;
    private const double RadToDeg = 180.0 / Math.PI;

    /// <summary>
    /// The angle in degrees between two unit vectors. Not normalized — callers hand in unit
    /// vectors. A NaN dot stays NaN.
    /// </summary>
    public static float AngleBetweenDeg(float ax, float ay, float az, float bx, float by, float bz)
    {
        double dot = (double)ax * bx + (double)ay * by + (double)az * bz;
        // The clamp keeps Acos in its domain. For example, a dot of 1.0000001 would otherwise give
        // NaN.
        if (dot > 1d)
            dot = 1d;
        else if (dot < -1d)
            dot = -1d;
        return (float)(Math.Acos(dot) * RadToDeg);
    }

    /// <summary>
    /// Whether the unit gaze vector falls inside the cone around the unit target axis — the
    /// half-angle <c>cos(θ)</c> containment. A non-positive <paramref name="coneDeg"/> is empty;
    /// a threshold at or past 180° covers the sphere.
    /// </summary>
    public static bool InCone(float lx, float ly, float lz, float tx, float ty, float tz, float coneDeg)
    {
        if (coneDeg <= 0f)
            return false;
        if (coneDeg >= 180f)
            return true;
        double dot = (double)lx * tx + (double)ly * ty + (double)lz * tz;
        // The cone is a half-angle around the axis. For example, 30° accepts a dot of at least cos
        // 30° ≈ 0.866.
        return dot >= Math.Cos(coneDeg * DegToRad);
    }
}
