using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace RenteVo.Totem;

/// <summary>
/// The five spirit journeys, five stages each. Stage 1 asks nothing of the pool; each later stage asks
/// for one or two conditions drawn from the totem's themed pool. A stage whose probe includes damage
/// conditions adds its totem's one. The draw is seeded by the world seed,
/// so one world always asks the same, and another world asks otherwise.
/// </summary>
public static class SpiritJourneyDefinitionFactory
{
    public const int StagesPerJourney = 5;
    public const int MaxHintTier = 3;
    public static readonly IReadOnlyList<string> TotemTypes = new[] { "barkskin", "ironfang", "stoneshear", "timbersaw", "fletchwind" };

    private static int _seed;

    private static readonly Dictionary<string, Func<IJourneyCondition>[]> Pools = new()
    {
        ["barkskin"] = new Func<IJourneyCondition>[]
        {
            () => new ForestDensityCondition { MinDensity = 0.5f },
            () => new SeasonCondition { RequiredSeason = EnumSeason.Spring },
            () => new SittingCondition(),
            () => new TimeOfDayCondition { MinHour = 5, MaxHour = 8 },
            () => new RainfallCondition { MinRainfall = 0.5f },
        },
        ["ironfang"] = new Func<IJourneyCondition>[]
        {
            () => new MoonPhaseCondition { RequiredPhase = EnumMoonPhase.Full },
            () => new TimeOfDayCondition { MinHour = 20, MaxHour = 4 },
            () => new LightLevelCondition { MaxLevel = 4 },
            () => new TemperatureCondition { MaxTemperature = 5 },
        },
        ["stoneshear"] = new Func<IJourneyCondition>[]
        {
            () => new SkyAccessCondition { MaxSunLight = 0 },
            () => new AltitudeCondition { MaxAboveSeaLevel = -20 },
            () => new GeologicActivityCondition { MinActivity = 0.3f },
            () => new SittingCondition(),
        },
        ["timbersaw"] = new Func<IJourneyCondition>[]
        {
            () => new ForestDensityCondition { MinDensity = 0.6f },
            () => new SeasonCondition { RequiredSeason = EnumSeason.Fall },
            () => new TimeOfDayCondition { MinHour = 8, MaxHour = 17 },
            () => new HeldItemCondition { RequiredFirstCode = "axe" },
        },
        ["fletchwind"] = new Func<IJourneyCondition>[]
        {
            () => new WindSpeedCondition { MinSpeed = 0.4 },
            () => new AltitudeCondition { MinAboveSeaLevel = 30 },
            () => new FacingDirectionCondition { TargetYaw = FacingDirectionCondition.YAW_WEST, DirectionName = "west" },
            () => new PrecipitationCondition { MaxIntensity = 0.1f },
        },
    };

    /// <summary>
    /// The damage conditions a stage adds when its probe includes them: barkskin's trials are
    /// borne wounded, fletchwind's need an unhurt body.
    /// </summary>
    private static readonly Dictionary<string, Func<IJourneyCondition>> DamageConditions = new()
    {
        ["barkskin"] = () => new HealthCondition { MaxFraction = 0.99f },
        ["fletchwind"] = () => new HealthCondition { MinFraction = 1f },
    };

    public static void Initialize(int worldSeed) => _seed = worldSeed;

    public static bool IsValidTotemType(string totemType) => totemType != null && Pools.ContainsKey(totemType);

    public static JourneyStageDefinition BuildStageDefinition(string totemType, int stageIndex,
        bool includeDamageConditions = false, bool conditionsAreDimmers = false)
    {
        string label = $"{totemType} stage {stageIndex + 1}";
        if (!IsValidTotemType(totemType) || stageIndex < 0 || stageIndex >= StagesPerJourney)
            return new JourneyStageDefinition(label);
        var pool = Pools[totemType];
        int stableHash = totemType.Aggregate(17, (h, c) => unchecked(h * 31 + c));
        var rand = new Random(unchecked(_seed * 397 ^ stableHash * 31 + stageIndex));
        var picked = Enumerable.Range(0, pool.Length).OrderBy(_ => rand.Next()).Take(Math.Min(stageIndex, 2));
        var conditions = picked.Select(i => pool[i]()).ToList();
        if (includeDamageConditions && DamageConditions.TryGetValue(totemType, out var damage))
            conditions.Add(damage());
        return new JourneyStageDefinition(label, conditions) { ConditionsAreDimmers = conditionsAreDimmers };
    }

    public static IReadOnlyList<string> GetConditionDescriptions(string totemType, int stageIndex)
        => BuildStageDefinition(totemType, stageIndex).Conditions
            .Select(c => c.Evaluate(new JourneyEvalContext()).ConditionLabel).ToList();
}
