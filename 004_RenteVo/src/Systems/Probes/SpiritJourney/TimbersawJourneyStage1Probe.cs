/*
 * Stage 1 of the timbersaw journey follows the same event path as Stage 0. A mined block sets this
 * stage's threshold only when the stored conditions flag is set and the block passes Stage 0's log
 * check.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Timbersaw Journey Stage 1 - First Light.
    /// Conditions (hard gate): Dawn 05:30-06:30, Temperature 15-25 degC, Rain Intensity == 0.
    /// Trigger: break a log block.
    /// </summary>
    public class TimbersawJourneyStage1Probe : SpiritJourneyStateProbe, IBlockEventProbe
    {
        public TimbersawJourneyStage1Probe()
            : base("timbersaw", 1, isInitialTrigger: true) { }

        public void OnBlockEvent(IServerPlayer player, Vintagestory.API.MathTools.BlockPos pos, bool isMining, Block brokenBlock, ClueProbeState state)
        {
            if (!isMining) return;
            if (!AreConditionsMet(player.PlayerUID, state)) return;

            // Reuses Stage 0's check, so both stages accept the same log blocks, and changing it
            // there changes this stage too.
            if (!TimbersawJourneyStage0Probe.IsLogBlock(brokenBlock)) return;

            SetThresholdMet(player.PlayerUID, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            if (state.Get(playerUid, KEY_THRESHOLD_MET, 0) >= 1)
                return "threshold met (pending advancement)";
            if (AreConditionsMet(playerUid, state))
                return "conditions met, awaiting log chop";
            return "conditions not met (need dry open land at dawn)";
        }

        public override string GetTestRecipe() => "Chop any log block while conditions are met.";
    }
}
