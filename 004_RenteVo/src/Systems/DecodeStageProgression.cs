using RenteVo.Config;

namespace RenteVo.Systems;

/// <summary>
/// Pure stage-progression math, kept free of game-API dependencies so it can
/// be unit-tested directly.
///
/// The helper is intentionally side-effect-free: all I/O stays at the call sites.
/// </summary>
public static class DecodeStageProgression
{
    /// <summary>
    /// Computes the decode stage from elapsed game-hours since discovery.
    /// Returns a value clamped to [0, maxStages]. If <paramref name="hoursPerStage"/>
    /// is non-positive only the action stages count.
    /// </summary>
    public static int ComputeStage(double elapsedHours, double hoursPerStage, int maxStages, int actionStages = 0)
    {
        if (maxStages < 0) maxStages = 0;
        if (actionStages < 0) actionStages = 0;
        // A clock before discovery is treated as zero elapsed time, not negative stages.
        if (elapsedHours < 0) elapsedHours = 0;

        if (hoursPerStage <= 0)
        {
            return System.Math.Min(maxStages, actionStages);
        }

        // Example: 25 hours at 10 per stage gives 2 passive stages, then action stages are added
        // and the total capped.
        int passiveStage = (int)System.Math.Floor(elapsedHours / hoursPerStage);
        int total = passiveStage + actionStages;
        return total > maxStages ? maxStages : total;
    }

    /// <summary>
    /// True iff <paramref name="newStage"/> is strictly greater than <paramref name="oldStage"/>.
    /// </summary>
    public static bool HasAdvanced(int oldStage, int newStage)
    {
        return newStage > oldStage;
    }

    /// <summary>
    /// Computes the unlocked hint tier based on hours since the player reached stage 3.
    /// Disabled thresholds (negative values) are skipped.
    /// Returns 0 while still inside the Tier 1 window.
    /// </summary>
    public static int ComputeUnlockedHintTier(double reachedAtGameHours, double currentGameHours, SpiritJourneyConfig config)
    {
        if (config == null) return 0;

        double elapsed = currentGameHours - reachedAtGameHours;
        if (elapsed < 0) elapsed = 0;

        // Highest tier is checked first, so passing a later threshold wins even if an earlier tier
        // is disabled.
        if (config.HintTier3Hours >= 0 && elapsed >= config.HintTier3Hours) return 3;
        if (config.HintTier2Hours >= 0 && elapsed >= config.HintTier2Hours) return 2;
        if (config.HintTier1Hours >= 0 && elapsed >= config.HintTier1Hours) return 1;
        return 0;
    }
}
