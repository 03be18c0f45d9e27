using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using RenteVo.Util;

namespace RenteVo.Diagnostics
{
    /// <summary>
    /// Captures periodic memory snapshots for the diagnostic system. One instance
    /// per side (server instance owns one; client instance owns one). Runs a game
    /// tick listener that checks elapsed time against the configured interval, and
    /// only does real work when the interval has passed.
    /// </summary>
    public sealed class MemorySnapshotScheduler : IDisposable
    {
        private readonly ICoreAPI api;
        private readonly string sideLabel;
        private readonly int topN;
        private readonly long intervalMs;
        private readonly DateTime startedAtUtc;

        private long tickListenerId;
        private DateTime lastCaptureAtUtc;

        private ProcessMemoryStats.Snapshot? previousProcessStats;
        private Dictionary<string, MemorySnapshotEntry> previousEntries;
        private int snapshotIndex;
        // null = use configured value; true/false = explicit runtime toggle.
        // Set via SetEnabledOverride.
        private bool? runtimeEnabledOverride;
        private readonly bool initiallyEnabled;

        public MemorySnapshotScheduler(ICoreAPI api, string sideLabel, double intervalHours, int topN, bool enabled)
        {
            this.api = api;
            this.sideLabel = string.IsNullOrEmpty(sideLabel) ? "?" : sideLabel;
            // A zero or negative topN falls back to 15 entries.
            this.topN = topN > 0 ? topN : 15;
            // A zero, negative or NaN interval falls back to two hours; for example 0.5 hours
            // becomes 1,800,000 ms.
            double safeHours = intervalHours > 0 ? intervalHours : 2.0;
            this.intervalMs = (long)(safeHours * 60.0 * 60.0 * 1000.0);
            this.startedAtUtc = DateTime.UtcNow;
            // Starting the clock at construction means the first periodic snapshot waits one full
            // interval rather than firing on the first tick.
            this.lastCaptureAtUtc = DateTime.UtcNow;
            this.initiallyEnabled = enabled;
            this.runtimeEnabledOverride = null;

            // 60000ms = 1 minute, which means the scheduler logs only when
            // (intervalMs has elapsed) AND (we are on a 60s tick boundary).
            // The intervalMs check is what enforces the dump cadence; the period
            // below just limits how often we look at the clock.
            this.tickListenerId = api.Event.RegisterGameTickListener(OnTick, 60000);

            ModLog.Info(api.Logger,
                $"[RA:mem] {this.sideLabel} memory-snapshot scheduler started: " +
                $"interval={safeHours:F1}h, topN={this.topN}, " +
                $"enabled={(enabled ? "yes" : "no (runtime toggle available)")}");
        }

        private void OnTick(float deltaSeconds)
        {
            // The enabled check comes before the clock check, so turning the watch back on does
            // not reset the cadence; a due snapshot fires on the next minute tick.
            if (!IsEnabled) return;
            double elapsedMs = (DateTime.UtcNow - lastCaptureAtUtc).TotalMilliseconds;
            // Because the listener fires only once a minute, a snapshot can land up to about a
            // minute after the interval has elapsed.
            if (elapsedMs < intervalMs) return;

            // An exception is logged and swallowed so the tick listener stays registered;
            // lastCaptureAtUtc is not advanced, so a failing capture is retried on every tick.
            try
            {
                CaptureAndLog();
            }
            catch (Exception ex)
            {
                ModLog.Error(api.Logger,
                    $"[RA:mem] {sideLabel} snapshot threw: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Force an immediate snapshot, bypassing the cadence and the enabled
        /// gate. Used for ad-hoc on-demand captures.
        /// </summary>
        public void ForceCaptureNow()
        {
            try
            {
                CaptureAndLog();
            }
            catch (Exception ex)
            {
                ModLog.Error(api.Logger,
                    $"[RA:mem] {sideLabel} forced snapshot threw: {ex.GetType().Name}: {ex.Message}");
            }
        }

        public bool IsEnabled => runtimeEnabledOverride ?? initiallyEnabled;

        /// <summary>
        /// Set a runtime override on the configured Enabled flag. Pass true/false
        /// to force; pass null to clear back to the configured value. The
        /// override does not persist -- on next mod restart the configured value
        /// applies again.
        /// </summary>
        public void SetEnabledOverride(bool? value)
        {
            runtimeEnabledOverride = value;
            ModLog.Info(api.Logger,
                $"[RA:mem] {sideLabel} watch toggled: " +
                $"enabled={(IsEnabled ? "yes" : "no")} " +
                $"(override={(value.HasValue ? value.ToString() : "cleared")})");
        }

        private void CaptureAndLog()
        {
            // The index is bumped before capture, so a capture that throws still consumes a number
            // and the logged sequence shows a gap.
            snapshotIndex++;
            var now = DateTime.UtcNow;
            var sinceStart = now - startedAtUtc;

            var processStats = ProcessMemoryStats.Capture();
            var entries = MemorySnapshotRegistry.Capture();

            var lines = MemorySnapshotFormatter.Format(
                sideLabel,
                snapshotIndex,
                sinceStart,
                processStats,
                previousProcessStats,
                entries,
                previousEntries,
                topN);

            foreach (var line in lines)
            {
                ModLog.Info(api.Logger, "[RA:mem] " + line);
            }

            // Roll the delta baseline forward for the next snapshot.
            previousProcessStats = processStats;
            // The baseline is keyed by entry name, so if two entries share a name the later one
            // wins.
            previousEntries = new Dictionary<string, MemorySnapshotEntry>(entries.Count);
            foreach (var e in entries) previousEntries[e.Name] = e;

            // A forced capture also resets the periodic clock, so the next scheduled snapshot is
            // pushed out one full interval from it.
            lastCaptureAtUtc = now;
        }

        public void Dispose()
        {
            // Zero marks the listener as already removed, which makes a repeated Dispose a no-op.
            if (tickListenerId != 0)
            {
                api.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }
            previousProcessStats = null;
            previousEntries = null;
        }
    }
}
