using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Timbersaw Journey Stage 2 - The Forest Speaks.
    /// Conditions: Afternoon 14:00-17:00, ForestDensity 0.60-0.74, Rain == 0.
    /// Trigger: chop 4 logs, then sit 15 continuous seconds (no movement/attack).
    /// Log count persists between sit attempts -- you don't need to chop again if you stand up.
    /// </summary>
    public class TimbersawJourneyStage2Probe : SpiritJourneyStateProbe, IBlockEventProbe
    {
        private const int REQUIRED_LOG_COUNT = 4;
        private const double REQUIRED_SIT_SECONDS = 15.0;
        private const string KEY_CHOP_PHASE_DONE = "chop_phase_done";

        private readonly BlockTypeCounter _logCounter;
        private readonly ContinuousSitTimer _sitTimer;

        public TimbersawJourneyStage2Probe()
            : base("timbersaw", 2, isInitialTrigger: true)
        {
            _logCounter = new BlockTypeCounter("log", "");
            _sitTimer = new ContinuousSitTimer("");
        }

        public override void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            var uid = player.PlayerUID;

            // Evaluate hard gates (DS, weather) even during chop phase so the JSON can show them.
            bool condsMet = EvaluateAndSetFlag(player, state);

            // The conditions are evaluated before this return, so the stored flag stays current
            // even during the chop phase, when OnBlockEvent reads it.
            if (state.Get(uid, KEY_CHOP_PHASE_DONE, 0) < 1) return; // Chop phase not done yet.

            if (!condsMet)
            {
                // Losing the conditions counts as standing up, because it is reported to the timer
                // as a non-sitting tick.
                _sitTimer.OnTickNotSitting(uid, state);
                return;
            }

            // Chop phase done + conditions met -> run sit timer.
            if (SpiritJourneyEvaluator.IsSeated(player.Entity))
            {
                _sitTimer.OnTickSitting(uid, state, deltaSeconds);
                // The threshold is set on every tick once 15 s is reached. This is harmless
                // because it is a flag.
                if (_sitTimer.HasReached(uid, state, REQUIRED_SIT_SECONDS))
                    SetThresholdMet(uid, state);
            }
            else
            {
                _sitTimer.OnTickNotSitting(uid, state);
            }
        }

        public void OnBlockEvent(IServerPlayer player, BlockPos pos, bool isMining, Block brokenBlock, ClueProbeState state)
        {
            if (!isMining) return;

            var uid = player.PlayerUID;

            // Already in sit phase, no more counting.
            if (state.Get(uid, KEY_CHOP_PHASE_DONE, 0) >= 1) return;

            if (!AreConditionsMet(uid, state)) return;

            var blockCode = brokenBlock?.Code?.ToString();
            int count = _logCounter.OnBlockBroken(blockCode, uid, state);

            // A negative count from the counter means the block was not a log.
            if (count < 0) return; // not a log block

            if (count >= REQUIRED_LOG_COUNT)
            {
                // With a required count of 4, the fourth counted log flips the phase. The phase is
                // never cleared here, so standing up afterwards keeps the chops.
                state.Set(uid, KEY_CHOP_PHASE_DONE, 1);
            }
        }

        /// <summary>
        /// Reset chop progress AND sit timer for a player.
        /// </summary>
        public override void ResetProgress(string playerUid, ClueProbeState state)
        {
            // The reset goes only through the base class, so the per-player keys written by the
            // counter and the sit timer are cleared only if the base reset clears them.
            base.ResetProgress(playerUid, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            if (state.Get(playerUid, KEY_THRESHOLD_MET, 0) >= 1)
                return "threshold met (pending advancement)";

            if (state.Get(playerUid, KEY_CHOP_PHASE_DONE, 0) >= 1)
            {
                double elapsed = _sitTimer.GetElapsed(playerUid, state);
                return $"logs done, sitting {elapsed:F1}/{REQUIRED_SIT_SECONDS:F0}s";
            }

            var logCount = _logCounter.GetCount(playerUid, state);
            if (!AreConditionsMet(playerUid, state))
                return $"conditions not met, logs {logCount}/{REQUIRED_LOG_COUNT}";

            return $"conditions met, logs {logCount}/{REQUIRED_LOG_COUNT}";
        }

        public override string GetTestRecipe() => "Chop 4 log blocks, then sit 15s. Log count persists if you stand.";
    }
}
