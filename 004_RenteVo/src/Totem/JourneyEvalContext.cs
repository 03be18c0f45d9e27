using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Totem;

/// <summary>
/// What the journey conditions read about the player and the world at one moment: time, moon,
/// season, weather, light, terrain, posture and the held item. Built once per evaluation.
/// </summary>
public sealed class JourneyEvalContext
{
    public Vec3d PlayerPos { get; init; }
    public float PlayerYaw { get; init; }
    public int SeaLevel { get; init; }
    public double AltitudeAboveSeaLevel { get; init; }
    public float HourOfDay { get; init; }
    public EnumMoonPhase MoonPhase { get; init; }
    /// <summary>Moon phases within this many ring steps of a required phase also count.</summary>
    public int MoonPhaseHalo { get; init; }
    public EnumSeason Season { get; init; }
    public float Temperature { get; init; }
    public float Rainfall { get; init; }
    public float ForestDensity { get; init; }
    public float GeologicActivity { get; init; }
    public float PrecipitationIntensity { get; init; }
    public double WindSpeed { get; init; }
    public Vec3d WindVector { get; init; } = new Vec3d();
    public int SunLightLevel { get; init; }
    public int BlockLightLevel { get; init; }
    public bool IsTemporalStormActive { get; init; }
    public float TemporalStormStrength { get; init; }
    public bool IsSitting { get; init; }
    /// <summary>Current health over max health (1 when the entity has no health).</summary>
    public float HealthFraction { get; init; } = 1f;
    public string HeldItemCode { get; init; }
    public string HeldItemFirstCode { get; init; }
    public string NearestStructureCode { get; init; }
    public double NearestStructureDistance { get; init; } = double.MaxValue;
}
