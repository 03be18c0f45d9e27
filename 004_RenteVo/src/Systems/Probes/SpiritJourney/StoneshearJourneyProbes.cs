/*
 * Implements the stoneshear totem's journey stages 0 to 4 as probes, each passing its stage number
 * to SpiritJourneyStateProbe and asking for ticks. A tick evaluates the stage conditions and
 * writes the result to the conditions_met flag. Block-event handlers read that stored flag instead
 * of evaluating again, so they act on the last tick's result. Each stage marks success by setting
 * threshold_met, which the base class reports only while the player's journey is on that stage.
 * Timers and counters use per-stage prefixes such as "s2_" to keep their keys apart.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using RenteVo.Totem;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    // =====================================================================
    // JOURNEY STAGE PROBES - stoneshear totem
    // =====================================================================

    /// <summary>
    /// Journey stage 0 advancement probe for the stoneshear totem.
    ///
    /// Trigger: Player mines any stone/rock/cobble/gravel block while
    ///          the stage conditions are met.
    ///
    /// Tick: The base ticker re-evaluates conditions each call.
    ///       Block-break tracking is handled by IBlockEventProbe.
    /// </summary>
    public class StoneshearJourneyStage0Probe : SpiritJourneyStateProbe, IBlockEventProbe
    {
        private const string KEY_STONE_MINED = "stone_mined";

        /// <summary>
        /// Stage 0 keeps the base OnTick, which evaluates conditions on every tick and stores the
        /// flag the block handler checks.
        /// </summary>
        public StoneshearJourneyStage0Probe()
            : base("stoneshear", 0, requiresTick: true) { }

        // ---- IBlockEventProbe implementation ----------------------------

        public void OnBlockEvent(IServerPlayer player, BlockPos pos, bool isMining, Block? brokenBlock,
            ClueProbeState state)
        {
            // Only breaking counts; placement events return here.
            if (!isMining) return;
            // Uses the flag stored by the latest tick, so a block broken before any tick has
            // marked conditions as met does nothing.
            if (!AreConditionsMet(player.PlayerUID, state)) return;

            string? blockCode = brokenBlock?.Code?.Path;
            if (blockCode == null) return;

            // Matching is a case-insensitive substring test on the code path, so "rock-granite"
            // passes through "rock". A single qualifying block is enough.
            bool isValidMaterial = blockCode.Contains("rock", StringComparison.OrdinalIgnoreCase) ||
                                   blockCode.Contains("stone", StringComparison.OrdinalIgnoreCase) ||
                                   blockCode.Contains("cobble", StringComparison.OrdinalIgnoreCase) ||
                                   blockCode.Contains("gravel", StringComparison.OrdinalIgnoreCase);
            if (!isValidMaterial) return;

            // Nothing in this probe clears the flag again; it stays set until the progress is
            // reset.
            SetThresholdMet(player.PlayerUID, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            bool conditionsMet = AreConditionsMet(playerUid, state);
            bool thresholdSet = state.Get(playerUid, KEY_THRESHOLD_MET) >= 1.0;
            if (thresholdSet) return "threshold met (pending advancement)";
            if (conditionsMet) return "conditions met, awaiting stone mining";
            // The depth in this text is fixed wording; the actual test comes from the stage
            // definition the base class builds.
            return $"conditions not met (need depth >= 15 below sea level)";
        }

        public override string? GetTestRecipe() =>
            "Mine any stone/rock/cobble/gravel block while conditions are met.";
    }

    // =====================================================================
    // STAGE 1
    // =====================================================================

    /// <summary>
    /// Journey stage 1 advancement probe for the stoneshear totem.
    ///
    /// Condition: Player must sit for 15 continuous seconds while the stage
    ///            conditions (deep caves sealed from the sky, low block
    ///            light) are met.
    /// </summary>
    public class StoneshearJourneyStage1Probe : SpiritJourneyStateProbe
    {
        private const double REQUIRED_SIT_SECONDS = 15.0;

        private readonly ContinuousSitTimer _sitTimer = new ContinuousSitTimer("s1_");

        public StoneshearJourneyStage1Probe() : base("stoneshear", 1, requiresTick: true) { }

        public override void OnTick(IServerPlayer player, ClueProbeState state,
            float deltaSeconds, double deltaGameHours)
        {
            string uid = player.PlayerUID;
            // A tick without a seat goes to the timer's not-sitting path and returns before
            // conditions are evaluated. As a result, conditions_met keeps the value from the last
            // seated tick.
            if (!SpiritJourneyEvaluator.IsSeated(player.Entity))
            {
                _sitTimer.OnTickNotSitting(uid, state);
                return;
            }

            var result = EvaluateStageConditions(player.Entity, player.Entity.World);
            state.Set(uid, KEY_CONDITIONS_MET, result.AllPassed ? 1.0 : 0.0);
            // Failing conditions while seated take the same not-sitting path as standing up, so
            // sit time can only come from seated ticks that also pass the conditions.
            if (!result.AllPassed)
            {
                _sitTimer.OnTickNotSitting(uid, state);
                return;
            }

            _sitTimer.OnTickSitting(uid, state, deltaSeconds);

            // Once set, the flag is not cleared by later ticks here, so standing up afterwards
            // does not undo the stage.
            if (_sitTimer.HasReached(uid, state, REQUIRED_SIT_SECONDS))
                SetThresholdMet(uid, state);
        }

        public override void ResetProgress(string playerUid, ClueProbeState state)
        {
            _sitTimer.Reset(playerUid, state);
            base.ResetProgress(playerUid, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            bool thresholdSet = state.Get(playerUid, KEY_THRESHOLD_MET) >= 1.0;
            if (thresholdSet) return "threshold met (pending advancement)";

            double elapsed = _sitTimer.GetElapsed(playerUid, state);
            // Any stored sit time takes priority over the conditions text. The conditions flag
            // shown reflects the last seated tick.
            if (elapsed > 0)
                return $"sitting in darkness ({elapsed:F1}/{REQUIRED_SIT_SECONDS}s)";
            if (AreConditionsMet(playerUid, state))
                return "conditions met, awaiting sit";
            return "conditions not met (need depth >= 25, sealed from sky, block light <= 3)";
        }

        public override string? GetTestRecipe() =>
            "Sit for 15 continuous seconds while conditions are met.";
    }

    // =====================================================================
    // STAGE 2
    // =====================================================================

    /// <summary>
    /// Journey stage 2 advancement probe for the stoneshear totem.
    ///
    /// Condition: Player must stand on granite, mine 4 granite blocks,
    ///            then sit for 15 continuous seconds.
    /// </summary>
    public class StoneshearJourneyStage2Probe : SpiritJourneyStateProbe, IBlockEventProbe
    {
        private const double REQUIRED_SIT_SECONDS = 15.0;
        private const int REQUIRED_GRANITE_COUNT = 4;
        /// <summary>
        /// Phase 0.0 is mining and 1.0 is sitting; ResetStageProgress puts the phase back to
        /// mining.
        /// </summary>
        private const string KEY_PHASE = "s2_phase";
        private const double PHASE_MINING = 0.0;
        private const double PHASE_SITTING = 1.0;

        private readonly BlockTypeCounter _graniteCounter =
            new BlockTypeCounter("granite", "s2_");
        private readonly ContinuousSitTimer _sitTimer = new ContinuousSitTimer("s2_");

        public StoneshearJourneyStage2Probe() : base("stoneshear", 2, requiresTick: true) { }

        public override void OnTick(IServerPlayer player, ClueProbeState state,
            float deltaSeconds, double deltaGameHours)
        {
            string uid = player.PlayerUID;
            double phase = state.Get(uid, KEY_PHASE);

            // In sitting phase: if not seated, reset sit progress and skip
            // condition evaluation for this tick.
            if (phase == PHASE_SITTING && !SpiritJourneyEvaluator.IsSeated(player.Entity))
            {
                // The granite count and the sitting phase are kept, so standing up only affects
                // the sit timer, not the mining already done.
                _sitTimer.OnTickNotSitting(uid, state);
                return;
            }

            // In the mining phase conditions are evaluated on every tick, seated or not, which
            // keeps the flag current for OnBlockEvent.
            var result = EvaluateStageConditions(player.Entity, player.Entity.World);
            state.Set(uid, KEY_CONDITIONS_MET, result.AllPassed ? 1.0 : 0.0);
            if (!result.AllPassed)
            {
                // Unlike stage 1, failing conditions wipe the granite count and the sit time and
                // return the stage to mining.
                ResetStageProgress(uid, state);
                return;
            }

            // Off granite the tick stops here: the phase does not change, and in the sitting phase
            // sit time is neither added nor cleared.
            if (!IsStandingOnGranite(player.Entity)) return;

            if (phase == PHASE_MINING)
            {
                // The switch to sitting happens on a tick after the counter reaches 4, not in
                // OnBlockEvent. That tick adds no sit time; accumulation starts with the next
                // tick.
                if (_graniteCounter.HasReached(uid, state, REQUIRED_GRANITE_COUNT))
                    state.Set(uid, KEY_PHASE, PHASE_SITTING);
            }
            else if (phase == PHASE_SITTING)
            {
                _sitTimer.OnTickSitting(uid, state, deltaSeconds);
                if (_sitTimer.HasReached(uid, state, REQUIRED_SIT_SECONDS))
                    SetThresholdMet(uid, state);
            }
        }

        public void OnBlockEvent(IServerPlayer player, BlockPos pos, bool isMining, Block? brokenBlock,
            ClueProbeState state)
        {
            if (!isMining) return;
            string uid = player.PlayerUID;
            // Blocks broken after the switch to sitting are ignored, so extra granite does not add
            // to the count.
            if (state.Get(uid, KEY_PHASE) != PHASE_MINING) return;
            if (!AreConditionsMet(uid, state)) return;
            if (!IsStandingOnGranite(player.Entity)) return;

            // The full code, domain and path, is passed, or null when the broken block or its code
            // is missing. Whether the block counts is decided by the counter.
            _graniteCounter.OnBlockBroken(brokenBlock?.Code?.ToString(), uid, state);
        }

        private static bool IsStandingOnGranite(EntityPlayer entity)
        {
            // Looks at the block directly below the block position containing the entity. A path
            // such as "rock-granite" matches; a missing block or code gives false.
            var posBelow = entity.Pos.AsBlockPos.DownCopy(1);
            string? blockCode = entity.World.BlockAccessor.GetBlock(posBelow)?.Code?.Path;
            if (blockCode == null) return false;
            return blockCode.Contains("granite", StringComparison.OrdinalIgnoreCase);
        }

        private void ResetStageProgress(string playerUid, ClueProbeState state)
        {
            _graniteCounter.Reset(playerUid, state);
            _sitTimer.Reset(playerUid, state);
            state.Set(playerUid, KEY_PHASE, PHASE_MINING);
        }

        public override void ResetProgress(string playerUid, ClueProbeState state)
        {
            ResetStageProgress(playerUid, state);
            base.ResetProgress(playerUid, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            bool thresholdSet = state.Get(playerUid, KEY_THRESHOLD_MET) >= 1.0;
            if (thresholdSet) return "threshold met (pending advancement)";

            // Any phase other than mining is reported as sitting.
            double phase = state.Get(playerUid, KEY_PHASE);
            if (phase == PHASE_MINING)
            {
                int mined = _graniteCounter.GetCount(playerUid, state);
                if (!AreConditionsMet(playerUid, state))
                    return $"conditions not met — granite mined: {mined}/{REQUIRED_GRANITE_COUNT}";
                return $"mining granite: {mined}/{REQUIRED_GRANITE_COUNT}";
            }
            else
            {
                double elapsed = _sitTimer.GetElapsed(playerUid, state);
                return $"sitting after mining ({elapsed:F1}/{REQUIRED_SIT_SECONDS}s)";
            }
        }

        public override string? GetTestRecipe() =>
            "Stand on granite, mine 4 granite blocks, then sit 15s. Must be on granite the whole time.";
    }

    // =====================================================================
    // STAGE 3
    // =====================================================================

    /// <summary>
    /// Journey stage 3 advancement probe for the stoneshear totem.
    ///
    /// Condition: Player must place a temporal gear (the placed block's code
    ///            or the held item's code contains "temporal" and "gear"),
    ///            then sit 20 continuous seconds while conditions remain met.
    /// </summary>
    public class StoneshearJourneyStage3Probe : SpiritJourneyStateProbe, IBlockEventProbe
    {
        private const double REQUIRED_SIT_SECONDS = 20.0;
        private const string KEY_PHASE = "s3_phase";
        /// <summary>
        /// Phase 0.0 waits for a gear and 1.0 is sitting. There is no separate done phase; the
        /// threshold flag marks completion.
        /// </summary>
        private const double PHASE_AWAITING_GEAR = 0.0;
        private const double PHASE_SITTING = 1.0;

        private readonly ContinuousSitTimer _sitTimer = new ContinuousSitTimer("s3_");

        public StoneshearJourneyStage3Probe() : base("stoneshear", 3, requiresTick: true) { }

        public override void OnTick(IServerPlayer player, ClueProbeState state,
            float deltaSeconds, double deltaGameHours)
        {
            string uid = player.PlayerUID;
            double phase = state.Get(uid, KEY_PHASE);

            if (phase == PHASE_SITTING && !SpiritJourneyEvaluator.IsSeated(player.Entity))
            {
                // Standing up in the sitting phase keeps the gear phase and only passes the timer
                // a not-sitting tick.
                _sitTimer.OnTickNotSitting(uid, state);
                return;
            }

            // While awaiting the gear, this evaluation runs even when the player is not seated,
            // keeping the flag current for OnBlockEvent.
            var result = EvaluateStageConditions(player.Entity, player.Entity.World);
            state.Set(uid, KEY_CONDITIONS_MET, result.AllPassed ? 1.0 : 0.0);
            if (!result.AllPassed)
            {
                // Losing the conditions sends the stage back to awaiting a gear, so a gear must be
                // placed again.
                ResetStageProgress(uid, state);
                return;
            }

            if (phase == PHASE_SITTING)
            {
                _sitTimer.OnTickSitting(uid, state, deltaSeconds);
                if (_sitTimer.HasReached(uid, state, REQUIRED_SIT_SECONDS))
                    SetThresholdMet(uid, state);
            }
        }

        public void OnBlockEvent(IServerPlayer player, BlockPos pos, bool isMining, Block? brokenBlock,
            ClueProbeState state)
        {
            // Only placement counts here, the opposite of the mining stages.
            if (isMining) return;
            string uid = player.PlayerUID;
            if (state.Get(uid, KEY_PHASE) != PHASE_AWAITING_GEAR) return;
            if (!AreConditionsMet(uid, state)) return;

            var world = player.Entity.World;
            var placedBlock = world.BlockAccessor.GetBlock(pos);
            string? blockCode = placedBlock?.Code?.Path;
            string? activeItemCode = player.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible?.Code?.Path;

            // Either the block read at the event position or the item in the active hotbar slot
            // qualifies when its path contains both "temporal" and "gear", in any order and
            // ignoring case. "gear-temporal" matches; "gear-rusty" does not.
            bool isTemporalGear =
                (blockCode != null && blockCode.Contains("temporal", StringComparison.OrdinalIgnoreCase) &&
                 blockCode.Contains("gear", StringComparison.OrdinalIgnoreCase)) ||
                (activeItemCode != null && activeItemCode.Contains("temporal", StringComparison.OrdinalIgnoreCase) &&
                 activeItemCode.Contains("gear", StringComparison.OrdinalIgnoreCase));
            if (!isTemporalGear) return;

            // Sit time starts on the following ticks; the placement itself adds none.
            state.Set(uid, KEY_PHASE, PHASE_SITTING);
        }

        private void ResetStageProgress(string playerUid, ClueProbeState state)
        {
            _sitTimer.Reset(playerUid, state);
            state.Set(playerUid, KEY_PHASE, PHASE_AWAITING_GEAR);
        }

        public override void ResetProgress(string playerUid, ClueProbeState state)
        {
            ResetStageProgress(playerUid, state);
            base.ResetProgress(playerUid, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            bool thresholdSet = state.Get(playerUid, KEY_THRESHOLD_MET) >= 1.0;
            if (thresholdSet) return "threshold met (pending advancement)";

            double phase = state.Get(playerUid, KEY_PHASE);
            if (phase == PHASE_AWAITING_GEAR)
            {
                if (!AreConditionsMet(playerUid, state))
                    return "conditions not met (need depth >= 40, geo > 0.4, midnight)";
                return "conditions met, awaiting temporal gear placement";
            }
            else
            {
                double elapsed = _sitTimer.GetElapsed(playerUid, state);
                return $"gear placed, sitting ({elapsed:F1}/{REQUIRED_SIT_SECONDS}s)";
            }
        }

        public override string? GetTestRecipe() =>
            "Place a temporal gear on the ground, then sit 20s.";
    }

    // =====================================================================
    // STAGE 4
    // =====================================================================

    /// <summary>
    /// Journey stage 4 advancement probe for the stoneshear totem.
    ///
    /// Condition: Player must sit for 30 continuous seconds while the stage
    ///            conditions (deep, near georesource, active temporal storm)
    ///            are met.
    ///
    /// Tick: conditions must remain met while sitting. No gear placement
    ///       requirement at this stage.
    /// </summary>
    public class StoneshearJourneyStage4Probe : SpiritJourneyStateProbe
    {
        private const double REQUIRED_SIT_SECONDS = 30.0;

        private readonly ContinuousSitTimer _sitTimer = new ContinuousSitTimer("s4_");

        public StoneshearJourneyStage4Probe() : base("stoneshear", 4, requiresTick: true) { }

        public override void OnTick(IServerPlayer player, ClueProbeState state,
            float deltaSeconds, double deltaGameHours)
        {
            string uid = player.PlayerUID;
            // Same flow as stage 1: standing up or failing conditions both go to the timer's
            // not-sitting path, and only seated ticks that pass the conditions add time toward the
            // 30 s.
            if (!SpiritJourneyEvaluator.IsSeated(player.Entity))
            {
                _sitTimer.OnTickNotSitting(uid, state);
                return;
            }

            var result = EvaluateStageConditions(player.Entity, player.Entity.World);
            state.Set(uid, KEY_CONDITIONS_MET, result.AllPassed ? 1.0 : 0.0);
            if (!result.AllPassed)
            {
                _sitTimer.OnTickNotSitting(uid, state);
                return;
            }

            _sitTimer.OnTickSitting(uid, state, deltaSeconds);

            // Once set, the threshold flag is not cleared by later ticks in this probe.
            if (_sitTimer.HasReached(uid, state, REQUIRED_SIT_SECONDS))
                SetThresholdMet(uid, state);
        }

        public override void ResetProgress(string playerUid, ClueProbeState state)
        {
            // The timer is reset before the base clears the player's state, in the same order the
            // other stages use.
            _sitTimer.Reset(playerUid, state);
            base.ResetProgress(playerUid, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            bool thresholdSet = state.Get(playerUid, KEY_THRESHOLD_MET) >= 1.0;
            if (thresholdSet) return "threshold met (pending advancement)";

            double elapsed = _sitTimer.GetElapsed(playerUid, state);
            if (elapsed > 0)
                return $"sitting during storm ({elapsed:F1}/{REQUIRED_SIT_SECONDS}s)";
            if (AreConditionsMet(playerUid, state))
                return "conditions met (storm active + deep + geo), awaiting sit";
            return "conditions not met (need depth >= 40, geo > 0.4, active storm)";
        }

        public override string? GetTestRecipe() =>
            "Sit for 30 continuous seconds during a temporal storm.";
    }
}
