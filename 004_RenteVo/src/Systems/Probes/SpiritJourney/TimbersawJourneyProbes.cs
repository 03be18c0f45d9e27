using System;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    // Timbersaw Journey — Trigger methods (Stage 5), parent clue "timbersaw-journey".
    //
    // Three trigger methods, each sets the player's "triggered" flag once it fires:
    //   TriggerA — Pick up an oak/redwood log in dense forest around midday (50% roll).
    //   TriggerB — Smith an axe of tool tier 2+ at the anvil (20% roll).
    //   TriggerC — Break any log block (1% roll, mundane fallback).
    //
    // Each probe uses its own System.Random instance with the default seed.

    /// <summary>
    /// Timbersaw Journey Stage 5 TriggerA -- dense-forest log pickup at noon.
    /// Fires when a player picks up an oak or redwood log while standing where forest density
    /// is at least 0.7, between 09:00 and 15:00 game time. A per-player cooldown limits the
    /// roll to once every 7 seconds.
    /// </summary>
    public class TimbersawTriggerA : IClueProbe, IItemPickupProbe
    {
        public string ClueId => "timbersaw-journey";
        public string RitualId => "totem-journey-timbersaw";
        public bool IsInitialTrigger => true;
        public bool RequiresTick => false;

        private const string KEY_TRIGGERED = "triggered";
        private const string KEY_LAST_ROLL_MS = "lastRollMs";

        // 50% per qualifying log pickup.
        private const double DROP_CHANCE = 0.5;

        // Dense-forest threshold.
        private const float MIN_FOREST_DENSITY = 0.7f;

        // Per-player cooldown between rolls, in milliseconds.
        private const double COOLDOWN_MS = 7_000.0;

        // Game hour window (HourOfDay, 0-24) counted as midday.
        internal const float NoonWatchStartHour = 9.0f;
        internal const float NoonWatchEndHour = 15.0f;

        private readonly Random rng = new Random();

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            // Event-driven; no per-tick work. The pickup hook drives everything.
        }

        public void OnItemPickup(IServerPlayer player, ItemStack stack, ClueProbeState state)
        {
            var code = stack?.Collectible?.Code?.Path;
            if (code == null) return;

            // Only oak and redwood logs count.
            bool isMandatedFamily =
                code.StartsWith("log-", System.StringComparison.OrdinalIgnoreCase) &&
                (code.Contains("-oak", System.StringComparison.OrdinalIgnoreCase) || code.Contains("-redwood", System.StringComparison.OrdinalIgnoreCase));
            if (!isMandatedFamily) return;

            var player_uid = player.PlayerUID;
            // Environment.TickCount64 is milliseconds since the machine started, not game time.
            // The cooldown follows real time and is lost across restarts.
            double nowMs = Environment.TickCount64;

            // Cooldown gate -- probe state keeps the last-roll instant per player.
            double lastRollMs = state.Get(player_uid, KEY_LAST_ROLL_MS, 0.0);
            // A stored 0 means no earlier roll, so the first pickup is never blocked. Example:
            // last at 10_000, now 15_000 gives 5_000 < 7_000, so it is skipped.
            if (lastRollMs > 0 && (nowMs - lastRollMs) < COOLDOWN_MS) return;
            // The cooldown is recorded before the forest and hour gates, so a pickup that fails
            // those still starts the 7 s cooldown.
            state.Set(player_uid, KEY_LAST_ROLL_MS, nowMs);

            // Forest density at the player's position, then the time-of-day window.
            var pos = player.Entity.Pos.AsBlockPos;
            // Climate is read at the player's own block, not where the log was.
            var climate = player.Entity.World.BlockAccessor.GetClimateAt(pos, EnumGetClimateMode.NowValues, 0.0);
            if (climate == null) return;
            if (climate.ForestDensity < MIN_FOREST_DENSITY) return;

            float gameHour = player.Entity.World.Calendar?.HourOfDay ?? -1f;
            // A missing calendar gives -1, which fails the window. Both ends are inclusive, so
            // hours 9.0 and 15.0 pass.
            if (gameHour < NoonWatchStartHour || gameHour > NoonWatchEndHour) return;

            // All gates pass; roll.
            if (!RenteVo.Config.SpiritJourneyConfig.ShouldDrop(rng, DROP_CHANCE)) return;
            state.Set(player_uid, KEY_TRIGGERED, 1.0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
            => state.Get(player.PlayerUID, KEY_TRIGGERED, 0.0) >= 1.0;

        public void ResetProgress(string playerUid, ClueProbeState state)
            => state.ResetPlayer(playerUid);

        public string GetProgressSummary(string playerUid, ClueProbeState state)
            => state.Get(playerUid, KEY_TRIGGERED, 0.0) >= 1.0
                ? "triggered (pending advancement)"
                : "awaiting oak/redwood log pickup in dense forest at noon";
    }

    /// <summary>
    /// Timbersaw Journey Stage 5 TriggerB -- axe smithing at the anvil.
    /// Fires when a player smiths an item whose code contains "axe" with tool tier 2+ at the
    /// anvil, rolled at 20% per craft.
    /// </summary>
    public class TimbersawTriggerB : IClueProbe, ICraftingCompleteProbe
    {
        public string ClueId => "timbersaw-journey";
        public string RitualId => "totem-journey-timbersaw";
        public bool IsInitialTrigger => true;
        public bool RequiresTick => false;

        private const string KEY_TRIGGERED = "triggered";

        // 20% per qualifying smithing result.
        private const double DROP_CHANCE = 0.2;

        // Minimum tool tier of the smithed axe.
        private const int MIN_TOOL_TIER = 2;

        private readonly Random rng = new Random();

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

        public void OnCraftingComplete(IServerPlayer player, ItemStack outputStack, string craftType, ClueProbeState state)
        {
            // Only Anvil-smithing counts.
            if (craftType != "anvil") return;
            if (outputStack?.Collectible?.Code == null) return;

            // Substring match, so any smithed item whose path contains "axe" counts, not only axes
            // proper.
            if (!outputStack.Collectible.Code.Path.Contains("axe", System.StringComparison.OrdinalIgnoreCase)) return;
            // The tier check excludes items below tier 2.
            if (outputStack.Collectible.ToolTier < MIN_TOOL_TIER) return;

            if (!RenteVo.Config.SpiritJourneyConfig.ShouldDrop(rng, DROP_CHANCE)) return;
            state.Set(player.PlayerUID, KEY_TRIGGERED, 1.0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
            => state.Get(player.PlayerUID, KEY_TRIGGERED, 0.0) >= 1.0;

        public void ResetProgress(string playerUid, ClueProbeState state)
            => state.ResetPlayer(playerUid);

        public string GetProgressSummary(string playerUid, ClueProbeState state)
            => state.Get(playerUid, KEY_TRIGGERED, 0.0) >= 1.0
                ? "triggered (pending advancement)"
                : "awaiting iron+ axe smithing";
    }

    /// <summary>
    /// Timbersaw Journey Stage 5 TriggerC -- mundane log-break fallback.
    /// Fires when a player breaks any block whose code path starts with "log-", rolled
    /// at 1% per block.
    /// </summary>
    public class TimbersawTriggerC : IClueProbe, IBlockEventProbe
    {
        public string ClueId => "timbersaw-journey";
        public string RitualId => "totem-journey-timbersaw";
        public bool IsInitialTrigger => true;
        public bool RequiresTick => false;

        private const string KEY_TRIGGERED = "triggered";

        // 1% per block.
        private const double DROP_CHANCE = 0.01;

        private readonly Random rng = new Random();

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

        public void OnBlockEvent(IServerPlayer player, BlockPos pos, bool isMining, Block brokenBlock, ClueProbeState state)
        {
            if (!isMining) return;
            var path = brokenBlock?.Code?.Path;
            if (path == null) return;
            // Any log block counts, whatever its wood type.
            if (!path.StartsWith("log-", System.StringComparison.OrdinalIgnoreCase)) return;

            if (!RenteVo.Config.SpiritJourneyConfig.ShouldDrop(rng, DROP_CHANCE)) return;
            state.Set(player.PlayerUID, KEY_TRIGGERED, 1.0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
            => state.Get(player.PlayerUID, KEY_TRIGGERED, 0.0) >= 1.0;

        public void ResetProgress(string playerUid, ClueProbeState state)
            => state.ResetPlayer(playerUid);

        public string GetProgressSummary(string playerUid, ClueProbeState state)
            => state.Get(playerUid, KEY_TRIGGERED, 0.0) >= 1.0
                ? "triggered (pending advancement)"
                : "awaiting any log break (1% chance)";
    }
}
