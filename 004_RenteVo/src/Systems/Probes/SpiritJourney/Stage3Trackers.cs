/*
 * Provides per-player timers and a kill counter that stage probes drive from their ticks and
 * events. Each stores its values in ClueProbeState under keys that begin with the constructor's
 * prefix, so several instances can share one player's state without clashing. The sit timers
 * expect OnTickSitting on seated ticks and OnTickNotSitting otherwise, which zeroes their time.
 * HasReached compares the stored total with a target. The kill accumulator keeps its kill times as
 * numbered keys plus a count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    // =====================================================================
    // Stage 3 Trackers
    // =====================================================================

    /// <summary>
    /// Accumulates sitting time while the player's health is below a
    /// threshold fraction of their maximum health.
    /// </summary>
    internal class LowHealthSitTimer
    {
        private readonly string _statePrefix;

        public LowHealthSitTimer(string statePrefix = "") { _statePrefix = statePrefix; }

        private string KeyElapsed => _statePrefix + "lhp_sit_elapsed";

        public void OnTickSitting(float currentHealth, float maxHealth,
            float hpThresholdFraction, float deltaSeconds,
            string playerUid, ClueProbeState state)
        {
            // A zero or negative maximum skips the tick, so no ratio is computed from it.
            if (maxHealth <= 0) return;
            // Example: 6 of 20 health is 0.3, below a 0.5 threshold, so time is added. At or above
            // the threshold the tick neither adds nor clears, so earlier time is kept.
            if (currentHealth / maxHealth < hpThresholdFraction)
                state.Add(playerUid, KeyElapsed, deltaSeconds);
        }

        public void OnTickNotSitting(string playerUid, ClueProbeState state)
        {
            state.Set(playerUid, KeyElapsed, 0.0);
        }

        public double GetElapsed(string playerUid, ClueProbeState state) =>
            state.Get(playerUid, KeyElapsed);

        public bool HasReached(string playerUid, ClueProbeState state, double targetSeconds) =>
            state.Get(playerUid, KeyElapsed) >= targetSeconds;

        public void Reset(string playerUid, ClueProbeState state) =>
            state.Set(playerUid, KeyElapsed, 0.0);
    }

    /// <summary>
    /// Timer for sitting without healing effects.
    /// While sitting and not taking any healing, this accumulates time.
    /// </summary>
    internal class NoHealSitTimer
    {
        private readonly string _statePrefix;

        public NoHealSitTimer(string statePrefix = "") { _statePrefix = statePrefix; }

        private string KeyElapsed => _statePrefix + "nhs_sit_elapsed";
        private string KeyLastHP => _statePrefix + "nhs_last_hp";

        public void OnTickSitting(float currentHealth, float deltaSeconds,
            string playerUid, ClueProbeState state)
        {
            // Detect healing: HP went up since last check
            double lastHp = state.Get(playerUid, KeyLastHP, -1.0);
            // The -1.0 default read above means no health has been stored since the last reset, so
            // the first seated tick always accumulates. Rises of 0.01 or less are ignored: 10.0 to
            // 10.005 accumulates, while 10.0 to 10.5 clears the time. Falling health also
            // accumulates.
            if (lastHp >= 0 && currentHealth > lastHp + 0.01f)
            {
                // Healing detected — reset timer
                state.Set(playerUid, KeyElapsed, 0.0);
            }
            else
            {
                // No healing — accumulate
                state.Add(playerUid, KeyElapsed, deltaSeconds);
            }
            // The reading is stored on every seated tick, so the next comparison is against this
            // tick rather than against the health when sitting began.
            state.Set(playerUid, KeyLastHP, currentHealth);
        }

        public void OnTickNotSitting(string playerUid, ClueProbeState state)
        {
            state.Set(playerUid, KeyElapsed, 0.0);
            // Restoring the -1.0 marker stops health from before standing up from being compared
            // on the next seated tick.
            state.Set(playerUid, KeyLastHP, -1.0);
        }

        public double GetElapsed(string playerUid, ClueProbeState state) =>
            state.Get(playerUid, KeyElapsed);

        public bool HasReached(string playerUid, ClueProbeState state, double targetSeconds) =>
            state.Get(playerUid, KeyElapsed) >= targetSeconds;

        public void Reset(string playerUid, ClueProbeState state)
        {
            state.Set(playerUid, KeyElapsed, 0.0);
            state.Set(playerUid, KeyLastHP, -1.0);
        }
    }

    // =====================================================================
    // Stage 4 Trackers
    // =====================================================================

    /// <summary>
    /// Detects player stillness.
    /// Tracks velocity; reset on significant movement.
    /// </summary>
    internal class StillnessTimer
    {
        private const double VELOCITY_THRESHOLD = 0.01; // blocks/sec

        private readonly string _statePrefix;

        public StillnessTimer(string statePrefix = "") { _statePrefix = statePrefix; }

        private string KeyElapsed => _statePrefix + "still_elapsed";

        public void OnTick(Vintagestory.API.Common.EntityPlayer entity, float deltaSeconds,
            string playerUid, ClueProbeState state)
        {
            var rawMotion = entity.Pos.Motion;
            // Speed is the length of the motion vector over all three axes, so falling or jumping
            // also counts as movement. Example: motion (0.005, 0, 0.005) gives about 0.0071, below
            // the threshold, so time is added.
            double speed = Math.Sqrt(rawMotion.X * rawMotion.X +
                                     rawMotion.Y * rawMotion.Y +
                                     rawMotion.Z * rawMotion.Z);
            if (speed < VELOCITY_THRESHOLD)
            {
                state.Add(playerUid, KeyElapsed, deltaSeconds);
            }
            else
            {
                // Any tick at or above the threshold starts the count over from zero.
                state.Set(playerUid, KeyElapsed, 0.0);
            }
        }

        public double GetElapsed(string playerUid, ClueProbeState state) =>
            state.Get(playerUid, KeyElapsed);

        public bool HasReached(string playerUid, ClueProbeState state, double targetSeconds) =>
            state.Get(playerUid, KeyElapsed) >= targetSeconds;

        public void Reset(string playerUid, ClueProbeState state) =>
            state.Set(playerUid, KeyElapsed, 0.0);
    }

    // =====================================================================
    // Stage 5 Trackers
    // =====================================================================

    /// <summary>
    /// Counts kills by the player within a rolling window of game hours.
    /// </summary>
    internal class KillCountInWindowAccumulator
    {
        private readonly string _statePrefix;

        public KillCountInWindowAccumulator(string statePrefix = "") { _statePrefix = statePrefix; }

        private string KeyTimes => _statePrefix + "kill_times";

        public int RecordKill(double currentGameHours, double windowGameHours,
                             string playerUid, ClueProbeState state)
        {
            // Prunes times older than the window start, appends this kill and writes the list
            // back, so the returned count includes this kill. Example: a 2 hour window, stored
            // kills at 1.0 and 2.5, and a kill at 3.5 give a cutoff of 1.5; 1.0 is dropped and the
            // result is 2.
            var times = LoadTimes(playerUid, state);
            double cutoff = currentGameHours - windowGameHours;
            times.RemoveAll(t => t < cutoff);
            times.Add(currentGameHours);
            SaveTimes(times, playerUid, state);
            return times.Count;
        }

        public int GetCountInWindow(double currentGameHours, double windowGameHours,
                                   string playerUid, ClueProbeState state)
        {
            var times = LoadTimes(playerUid, state);
            double cutoff = currentGameHours - windowGameHours;
            int count = 0;
            // Counts without pruning or writing. The t >= cutoff test uses the same boundary that
            // RecordKill keeps, so both agree on which kills lie in the window.
            foreach (double t in times)
            {
                if (t >= cutoff) count++;
            }
            return count;
        }

        public void Clear(string playerUid, ClueProbeState state)
        {
            state.Set(playerUid, KeyTimes, 0.0);
            state.Set(playerUid, _statePrefix + "kill_count", 0.0);
        }

        // Times stored as sequential keys: "prefix_kill_t0", "prefix_kill_t1", ...
        private List<double> LoadTimes(string playerUid, ClueProbeState state)
        {
            // kill_count bounds the read, so numbered keys left over from a longer earlier list
            // are never loaded.
            int n = (int)state.Get(playerUid, _statePrefix + "kill_count");
            var times = new List<double>(n);
            for (int i = 0; i < n; i++)
            {
                double t = state.Get(playerUid, $"{_statePrefix}kill_t{i}");
                // A stored time of zero or below is treated as empty and skipped.
                if (t > 0) times.Add(t);
            }
            return times;
        }

        private void SaveTimes(List<double> times, string playerUid, ClueProbeState state)
        {
            // Only the first Count numbered keys are rewritten. Higher-numbered keys from before a
            // prune stay in state but lie beyond the stored count.
            state.Set(playerUid, _statePrefix + "kill_count", times.Count);
            for (int i = 0; i < times.Count; i++)
            {
                state.Set(playerUid, $"{_statePrefix}kill_t{i}", times[i]);
            }
        }
    }
}
