using System;
using System.Threading;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Systems
{
    /// <summary>
    /// Dim-1 (mini-dim) sunlight init via
    /// <see cref="IServerEventAPI.ChunkColumnLoaded"/>.
    ///
    /// On every mini-dim column load this system runs
    /// <c>ShipMiniDimSunlightHelper.WalkColumnAtDim1</c> so the hull's
    /// light absorption is baked into the column's sunlight. World
    /// (dim-0) columns are skipped.
    ///
    /// LIFECYCLE
    ///
    /// - Install: subscribes to
    ///   <see cref="IServerEventAPI.ChunkColumnLoaded"/> and stores the
    ///   sapi reference for use at event time.
    /// - Uninstall: unsubscribes, clears the sapi reference.
    ///
    /// KILL SWITCH
    ///
    /// <see cref="Enabled"/> gate-flag (default true).
    ///
    /// FAILURE MODE
    ///
    /// An exception in the handler is logged at Error and the column is
    /// left as it is.
    /// </summary>
    public static class ShipMiniDimSunlightInitSystem
    {
        /// <summary>Diagnostic logging caps: number of dim-1 and dim-0
        /// fires logged per session.</summary>
        private const int Dim1LogCap = 20;
        private const int Dim0LogCap = 3;

        private static ICoreServerAPI sapi;
        private static ChunkColumnLoadedDelegate subscribedHandler;

        // Per-session log throttling counters, updated with
        // Interlocked.Increment.
        private static int dim1FireCount;
        private static int dim0FireCount;
        private static int dim1SkipKillSwitchCount;

        // ---------------- Kill switch ----------------

        /// <summary>
        /// Kill switch. Default true. Flip false to inert the handler at
        /// runtime via direct field write — handler short-circuits
        /// immediately.
        /// </summary>
        public static bool Enabled = true;

        // ---------------- Lifecycle ----------------

        /// <summary>
        /// Subscribe to <see cref="IServerEventAPI.ChunkColumnLoaded"/>.
        /// Idempotent — re-install is a no-op.
        ///
        /// Logs Notification on successful install naming the kill-switch
        /// state and the per-session log caps.
        /// </summary>
        public static void Install(ICoreServerAPI serverApi)
        {
            if (serverApi == null) return;
            // Installed state is keyed on the handler, so a second Install with a different API is
            // ignored and keeps the first reference.
            if (subscribedHandler != null) return; // already installed
            sapi = serverApi;

            // The delegate is stored so Uninstall can remove the same instance; removing a fresh
            // method-group conversion relies on delegate equality instead.
            subscribedHandler = OnChunkColumnLoaded;
            serverApi.Event.ChunkColumnLoaded += subscribedHandler;

            serverApi.Logger.Notification(
                "[shipwright M5.17-D install] ShipMiniDimSunlightInitSystem subscribed to Event.ChunkColumnLoaded. " +
                "Kill-switch ShipMiniDimSunlightInitSystem.Enabled = {0}. " +
                "When false, every event invocation short-circuits before the sunlight " +
                "walk runs. When true, dim-1 columns get a proper " +
                "ChunkIlluminator.Sunlight(dim:1) pass to bake hull absorption into " +
                "chunk SunLight[] arrays (closes the \"ship interior tracks outdoor " +
                "brightness\" failure mode from session log #171). Diagnostic logging " +
                "gated to first {1} dim-1 + {2} dim-0 fires per session.",
                Enabled, Dim1LogCap, Dim0LogCap);
        }

        /// <summary>
        /// Unsubscribe + clear sapi. Safe to call multiple times.
        /// </summary>
        public static void Uninstall()
        {
            // With either reference missing this returns without touching anything, so a partial
            // state from a failed Install is left as it is.
            if (sapi == null || subscribedHandler == null) return;
            try
            {
                sapi.Event.ChunkColumnLoaded -= subscribedHandler;
            }
            catch
            {
                // Defensive — if the event API isn't reachable at
                // teardown time (server already shutting down), swallow.
            }
            // References are cleared even if unsubscribing threw, so a later Install can subscribe
            // again.
            subscribedHandler = null;
            sapi = null;
        }

        // ---------------- Event handler ----------------

        /// <summary>
        /// <see cref="IServerEventAPI.ChunkColumnLoaded"/> handler.
        /// Per-event flow:
        /// <list type="number">
        ///   <item><description>Filter to mini-dim columns; world (dim-0)
        ///     columns are logged (capped) and skipped.</description></item>
        ///   <item><description>Resolve ServerMain and call
        ///     <c>ShipMiniDimSunlightHelper.WalkColumnAtDim1</c> for the
        ///     column.</description></item>
        /// </list>
        /// </summary>
        private static void OnChunkColumnLoaded(Vec2i chunkCoord, IWorldChunk[] chunks)
        {
            try
            {
                if (!Enabled)
                {
                    // The skip counter is only incremented; nothing logs it, so it can be read
                    // only through a debugger or reflection.
                    Interlocked.Increment(ref dim1SkipKillSwitchCount);
                    return;
                }
                // The kill switch is tested first, so disabled events are counted even with a null
                // coordinate.
                if (chunkCoord == null) return;

                int cx = chunkCoord.X;
                // Vec2i's Y holds the column's Z coordinate.
                int cz = chunkCoord.Y;

                // Filter: mini-dim columns only. A negative sub-dim id
                // means a world (dim-0) column, which is left alone.
                int subDimId = ShipLifecycleLog.TryDeriveSubDimId(cx, cz);
                // The sub-dim test is done before the chunks check, so dim-0 columns never reach
                // the empty-array warning.
                if (subDimId < 0)
                {
                    LogDim0Fire(cx, cz);
                    return;
                }

                if (chunks == null || chunks.Length == 0)
                {
                    sapi?.Logger?.Warning(
                        "[shipwright M5.17-D] ChunkColumnLoaded fired for mini-dim column ({0}, {1}) sub_dim_id={2} " +
                        "with null/empty chunks array; skipping. The wall-transparency symptom will remain " +
                        "for this column.",
                        cx, cz, subDimId);
                    return;
                }

                // Cast sapi.World to ServerMain for the helper.
                ServerMain server = sapi?.World as ServerMain;
                if (server == null)
                {
                    sapi?.Logger?.Warning(
                        "[shipwright M5.17-D] ChunkColumnLoaded handler couldn't resolve ServerMain " +
                        "(sapi.World is {0}). Skipping column ({1}, {2}).",
                        sapi?.World?.GetType().Name ?? "(null)", cx, cz);
                    return;
                }

                // Run the helper's sunlight walk for this column.
                bool walkOk = ShipMiniDimSunlightHelper.WalkColumnAtDim1(
                    server, chunks, cx, cz);

                // Per-event log (capped) for diagnosing post-deploy state.
                LogDim1Fire(cx, cz, subDimId, chunks.Length, walkOk);
            }
            catch (Exception ex)
            {
                // ChunkColumnLoaded fires during chunk install; log with
                // the column context instead of letting the exception escape.
                sapi?.Logger?.Error(
                    "[shipwright M5.17-D] OnChunkColumnLoaded threw for column ({0}, {1}): {2}",
                    chunkCoord != null ? chunkCoord.X : -1,
                    chunkCoord != null ? chunkCoord.Y : -1,
                    ex);
            }
        }

        // ---------------- Per-event log helpers ----------------

        /// <summary>
        /// Capped per-session Notification log for dim-1 column fires.
        /// Each call increments <see cref="dim1FireCount"/> atomically;
        /// log only fires while count is within
        /// <see cref="Dim1LogCap"/>. Diagnostic-only — does not drive
        /// behavior.
        /// </summary>
        private static void LogDim1Fire(int chunkX, int chunkZ, int subDimId,
                                        int chunkColumnLength, bool walkOk)
        {
            ILogger logger = sapi?.Logger;
            if (logger == null) return;
            // Interlocked keeps the count exact if columns load on several threads, so exactly one
            // call sees n equal to the cap and logs the cap message.
            int n = Interlocked.Increment(ref dim1FireCount);
            // The counter keeps rising past the cap; it is never reset within a process, so later
            // sessions in the same process log nothing.
            if (n > Dim1LogCap) return;
            logger.Notification(
                "[shipwright M5.17-D fire #{0}] dim-1 column ({1}, {2}) sub_dim_id={3} " +
                "chunks_in_column={4} walk_ok={5}",
                n, chunkX, chunkZ, subDimId, chunkColumnLength, walkOk);
            if (n == Dim1LogCap)
            {
                logger.Notification(
                    "[shipwright M5.17-D] dim-1 log cap ({0}) reached; further fires silenced.",
                    Dim1LogCap);
            }
        }

        /// <summary>
        /// Capped per-session Notification log for dim-0 (world) column
        /// fires. The handler skips dim-0 columns; this channel shows the
        /// handler subscription is wired and firing.
        /// </summary>
        private static void LogDim0Fire(int chunkX, int chunkZ)
        {
            ILogger logger = sapi?.Logger;
            if (logger == null) return;
            // Same capping rule as the dim-1 channel, with its own independent counter.
            int n = Interlocked.Increment(ref dim0FireCount);
            if (n > Dim0LogCap) return;
            logger.Notification(
                "[shipwright M5.17-D] dim-0 short-circuit #{0} (column ({1}, {2}) -- " +
                "vanilla handles dim-0 sunlight correctly).",
                n, chunkX, chunkZ);
            if (n == Dim0LogCap)
            {
                logger.Notification(
                    "[shipwright M5.17-D] dim-0 log cap ({0}) reached; further world-column fires silenced.",
                    Dim0LogCap);
            }
        }
    }
}
