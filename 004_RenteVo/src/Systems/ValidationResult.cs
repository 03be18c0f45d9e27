using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>Every failure RitualValidator found; Success is the shared empty result.</summary>
    public sealed class ValidationResult
    {
        public static readonly ValidationResult Success = new ValidationResult(new List<ValidationFailure>());
        public IReadOnlyList<ValidationFailure> Failures { get; }
        public bool IsSuccess => Failures.Count == 0;
        public ValidationResult(IReadOnlyList<ValidationFailure> failures) { Failures = failures; }
    }

    /// <summary>One refused check with the values it compared.</summary>
    public sealed record ValidationFailure(FailureReason Reason, IReadOnlyDictionary<string, string> Context);

    /// <summary>The ritual site as read from the world.</summary>
    public sealed class SiteSnapshot
    {
        public float LeyLineIntensity { get; init; }
        public MoonPhase MoonPhase { get; init; }
        public TimeOfDay TimeOfDay { get; init; }
        public float TemperatureC { get; init; }
        public IReadOnlySet<string> NearbyBlockCodes { get; init; } = new HashSet<string>();
        public double LeyLineCooldownRemainingSeconds { get; init; }
    }

    public sealed record CalendarSnapshot(double CurrentTimestampSeconds);

    /// <summary>The config values the validator reads.</summary>
    public sealed class RitualValidatorOptions
    {
        public double FailureCooldownSeconds { get; init; }
        public float GlobalMinLeyLineIntensity { get; init; }
        public int MoonPhaseHalo { get; init; }
        public bool SkipTimeOfDay { get; init; }
        public bool EnforceBlueprintDecoded { get; init; }
    }
}
