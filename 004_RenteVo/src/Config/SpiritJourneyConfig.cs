/*
 * Configures spirit journeys: developer bypasses, hint unlock times, the progress tick, condition
 * staleness, and kill and sit windows. ShouldDrop applies the discovery-drop roll. It reads the
 * global config rather than the instance, and the developer guarantee overrides the random chance.
 */
using System;

namespace RenteVo.Config
{
    public class SpiritJourneyConfig
    {
        [ConfigMeta(Description = "Diagnostic only: makes environmental conditions always pass (you still do the actions). Leave off.", Advanced = true, Category = "Developer/Scaffolding & Bypasses", DevOnly = true)]
        public bool DevBypassConditions { get; set; }

        [ConfigMeta(Description = "Diagnostic only: auto-completes required actions on the next tick (conditions still required). Leave off.", Advanced = true, Category = "Developer/Scaffolding & Bypasses", DevOnly = true)]
        public bool DevBypassActions { get; set; }

        [ConfigMeta(Description = "Diagnostic only: discovery drops skip their random roll and fire on the first qualifying event. Leave off.", Advanced = true, Category = "Developer/Scaffolding & Bypasses", DevOnly = true)]
        public bool DevGuaranteeDiscoveryDrops { get; set; }

        [ConfigMeta(Description = "Diagnostic only: logs every progress check to the server log. Noisy; leave off for normal play.", Advanced = true, Category = "Developer/Diagnostics & Logging", DevOnly = true)]
        public bool VerboseEvalLogging { get; set; }

        /// <summary>
        /// Static, so it checks RenteVoModSystem.Config's SpiritJourney rather than any instance. A
        /// missing config falls through to the random roll.
        /// </summary>
        public static bool ShouldDrop(Random rng, double dropChance)
        {
            SpiritJourneyConfig journey = RenteVoModSystem.Config?.SpiritJourney;
            if (journey?.DevGuaranteeDiscoveryDrops ?? false)
            {
                return true;
            }
            // NextDouble returns a value in [0, 1), so a chance of 0 never drops and 1 or more
            // always drops. With a chance of 0.25, a roll of 0.2 drops and a roll of 0.3 does not.
            return rng.NextDouble() < dropChance;
        }

        /// <summary>
        /// The three hint tiers unlock after 3, 7 and 14 game-hours at a stage by default.
        /// </summary>
        [ConfigMeta(Description = "Game-hours at a stage before the gentlest 'something feels different' hint unlocks.")]
        public double HintTier1Hours { get; set; } = 3d;

        [ConfigMeta(Description = "Game-hours at a stage before the Direction hint ('go deeper', 'when the moon is dark') unlocks.")]
        public double HintTier2Hours { get; set; } = 7d;

        [ConfigMeta(Description = "Game-hours at a stage before the explicit Instruction hint (exactly what to do) unlocks.")]
        public double HintTier3Hours { get; set; } = 14d;

        [ConfigMeta(Description = "How often (seconds) spirit-journey progress is checked. Lower is snappier but costs more CPU; leave as-is.", Advanced = true, Category = "Developer/Tick Rates", DevOnly = true)]
        public float TickIntervalSeconds { get; set; } = 2f;

        /// <summary>
        /// The default 2.5 seconds is slightly longer than the default 2-second tick interval.
        /// </summary>
        [ConfigMeta(Description = "How long (seconds) a met condition stays valid before it is treated as stale.")]
        public float ConditionStalenessWindowSeconds { get; set; } = 2.5f;

        /// <summary>
        /// Kills are counted over a rolling 60 seconds by default, and sitting must follow the last
        /// kill within 10 seconds.
        /// </summary>
        [ConfigMeta(Description = "Rolling seconds over which kills are counted for kill-count journey stages.")]
        public double KillWindowSeconds { get; set; } = 60d;

        [ConfigMeta(Description = "Max seconds between your last kill and sitting down for kill-then-sit stages.")]
        public double SitTransitionDeadlineSeconds { get; set; } = 10d;
    }
}
