/*
 * Five outcomes a precipitation banish attempt can report.
 */
namespace RenteVo.Celestial;

public enum PrecipBanishOutcome
{
    AlreadyCalm,
    Skipped,
    OverrideAlreadyDry,
    OverridePinnedRain,
    NoCalmWindow,
}
