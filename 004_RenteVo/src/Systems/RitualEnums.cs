/*
 * Ritual enums: failure reasons, the required moon phase and time of day (each with Any first, so
 * Any is the default), which completion triggers an outcome, the completion itself, ritual events,
 * and ritual phases.
 */
namespace RenteVo.Systems;

public enum FailureReason
{
    UnknownRitual,
    MissingComponent,
    InsufficientQuantity,
    LeyLineTooWeak,
    WrongMoonPhase,
    WrongTimeOfDay,
    TooCold,
    TooHot,
    RequiredBlockNotPresent,
    OnFailureCooldown,
    BlueprintNotDecoded,
    LeyLineOnCooldown,
}

public enum MoonPhase
{
    Any,
    NewMoon,
    WaxingCrescent,
    FirstQuarter,
    WaxingGibbous,
    FullMoon,
    WaningGibbous,
    LastQuarter,
    WaningCrescent,
}

public enum TimeOfDay
{
    Any,
    Dawn,
    Day,
    Dusk,
    Night,
}

public enum OutcomeTrigger
{
    OnSuccess,
    OnFailure,
    Always,
}

public enum RitualCompletion
{
    Success,
    Failure,
}

public enum RitualEvent
{
    Initiate,
    ValidationFailed,
    ValidationPassed,
    ClimaxSucceeded,
    ClimaxFailed,
    PlayerCancelled,
    OutcomesApplied,
}

/// <summary>
/// Idle is first, so a default RitualPhase value is Idle.
/// </summary>
public enum RitualPhase
{
    Idle,
    Validating,
    Charging,
    Climax,
    Success,
    Failure,
    Cooldown,
}
