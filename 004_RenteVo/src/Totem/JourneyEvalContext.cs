using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Totem;

/// <summary>
/// A snapshot of the player's surroundings, read once by SpiritJourneyEvaluator.BuildContext and
/// handed to every journey condition.
/// </summary>
public sealed class JourneyEvalContext
{
    public Vec3d PlayerPos { get; init; }
    public int SeaLevel { get; init; }
    public double AltitudeAboveSeaLevel => PlayerPos == null ? 0 : PlayerPos.Y - SeaLevel;
    public float Temperature { get; init; }
    public float ForestDensity { get; init; }
    public float Rainfall { get; init; }
    public float GeologicActivity { get; init; }
    public float WindSpeed { get; init; }
    public Vec3d WindVector { get; init; } = new Vec3d();
    public int SunLightLevel { get; init; }
    public int BlockLightLevel { get; init; }
    public float PrecipitationIntensity { get; init; }
    public bool IsTemporalStormActive { get; init; }
    public float TemporalStormStrength { get; init; }
    public float HourOfDay { get; init; }
    public EnumMoonPhase MoonPhase { get; init; }
    public int MoonPhaseHalo { get; init; }
    public EnumSeason Season { get; init; }
    public float PlayerYaw { get; init; }
    public bool IsSitting { get; init; }
    public string HeldItemCode { get; init; }
    public string HeldItemFirstCode { get; init; }
    public double NearestStructureDistance { get; init; } = double.MaxValue;
    public string NearestStructureCode { get; init; }
}
