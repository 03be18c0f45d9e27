using Vintagestory.API.Common;

namespace RenteVo.Celestial;

/// <summary>
/// The moon's eight-night ring as pure index arithmetic, independent of the game
/// clock. Takes plain ints/enums.
/// </summary>
public static class MoonClock
{
    public const int CycleLength = 8;

    /// <summary>Shortest wraparound distance between two ring indices, 0..4.</summary>
    public static int RingDistance(int a, int b)
    {
        // The double modulo keeps the result in 0..7 for negative differences. For a = 1 and b =
        // 6, (-5 % 8 + 8) % 8 = 3, so the distance is min(3, 5) = 3.
        int delta = ((a - b) % CycleLength + CycleLength) % CycleLength;
        return System.Math.Min(delta, CycleLength - delta);
    }

    /// <summary>A zero halo is exactly one target night.</summary>
    public static bool IsWithinHalo(int current, int center, int halo) => RingDistance(current, center) <= System.Math.Max(0, halo);

    /// <summary>Nights from <paramref name="current"/> forward (not counting the
    /// current night; 0 means the target shines tonight).</summary>
    public static int NightsUntil(int current, int target) => ((target - current) % CycleLength + CycleLength) % CycleLength;

    /// <summary>Nights until the first night a target night or its halo
    /// shines; returns 0 whenever any included moon shines now.</summary>
    public static int NightsUntilHalo(int current, int center, int halo)
    {
        int nearest = NightsUntil(current, center);
        // Checks each neighbor on both sides of the center. A halo of 4 or more covers the whole
        // ring, and the result is 0.
        for (int distance = 1; distance <= System.Math.Max(0, halo); distance++)
        {
            nearest = System.Math.Min(nearest, NightsUntil(current, Ring(center + distance)));
            nearest = System.Math.Min(nearest, NightsUntil(current, Ring(center - distance)));
        }
        return nearest;
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so the extra + CycleLength is needed: Ring(-1) = 7.
    /// </summary>
    public static int Ring(int index) => ((index % CycleLength) + CycleLength) % CycleLength;

    /// <summary>Ring index of a looped <c>moonPhaseExact</c> value (0..7.999..).</summary>
    public static int IndexOf(double moonPhaseExact) => Ring((int)moonPhaseExact);

    /// <summary>Enum-typed conveniences over the ring arithmetic, for
    /// code that already holds <see cref="EnumMoonPhase"/> values.</summary>
    public static bool IsWithinHalo(EnumMoonPhase current, EnumMoonPhase center, int halo) => IsWithinHalo((int)current, (int)center, halo);
    public static int RingDistance(EnumMoonPhase a, EnumMoonPhase b) => RingDistance((int)a, (int)b);
    public static EnumMoonPhase Offset(EnumMoonPhase center, int delta) => (EnumMoonPhase)Ring((int)center + delta);
    public static int NightsUntil(double moonPhaseExact, EnumMoonPhase target) => NightsUntil(IndexOf(moonPhaseExact), (int)target);
    public static int NightsUntilHalo(double moonPhaseExact, EnumMoonPhase center, int halo) => NightsUntilHalo(IndexOf(moonPhaseExact), (int)center, halo);
}
