using System;
using System.Threading;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// <c>/ra ship lurch [note...]</c> -- drops a hotkey-triggered lurch
    /// marker into the active <c>ship-events</c> / frame-tag trace. The
    /// intended use is for the operator to bind this command to a
    /// hotkey (Vintage Story supports binding any <c>/command</c>) and
    /// press it physically right after jumping or pressing a direction
    /// key, so the next captured frame gets tagged with a
    /// <c>marker:"input-onset"</c> value the analyzer treats as a
    /// guaranteed-fresh-off-the-press bucket boundary.
    ///
    /// <para>
    /// Without this hotkey the analyzer falls back to the densest
    /// contiguous run of poll-only frames (ticks where the physics step
    /// was skipped because the prior one hadn't dropped). The fallback
    /// usually recovers the right cluster, but it can be misled by
    /// stationary-ship noise -- the lurch marker is the authoritative
    /// signal and overrides every other detection method.
    /// </para>
    ///
    /// <para>
    /// Server-side handler: writes one <c>INPUT-ONSET</c> NDJSON record
    /// via <see cref="ShipEventLog.EmitLurchMarker"/>. Does NOT alter
    /// ship state; safe to call thousands of times in a session.
    /// Returns an error if no trace is currently active so a stray
    /// hotkey press doesn't pollute the player's chat with no-op noise.
    /// </para>
    /// </summary>
    public static class ShipLurchCommand
    {
        /// <summary>
        /// Increments per command invocation so the
        /// analyzer can sanity-check that the marker count matches the
        /// number of times the operator physically pressed the hotkey.
        /// </summary>
        private static int _lurchCounter;
        /// <summary>
        /// Zeroes the marker sequence so the next lurch is numbered #1; the exchange keeps it
        /// atomic against a concurrent MarkLurch increment.
        /// </summary>
        public static void Reset() => Interlocked.Exchange(ref _lurchCounter, 0);

        /// <summary>
        /// Pure marker emission with no player or API needed, so callers other than the chat
        /// handler can drop a marker; returns the chat text either way.
        /// </summary>
        public static string MarkLurch(long shipIdHint, string note)
        {
            // Without an active trace there is nowhere to write the record, so the press is
            // rejected with a how-to instead of a silent no-op.
            if (!ShipEventLog.IsActive)
            {
                return "[ralurch] No ship-events trace is active. Start one with " +
                    "/ra ship trace-events start <shipid> [seconds] or " +
                    "/ra ship trace-all start <shipid> [seconds] before pressing the hotkey.";
            }

            // Interlocked keeps sequence numbers unique and gap-free even if two invocations
            // overlap; the counter advances only when a marker is actually emitted.
            int seq = Interlocked.Increment(ref _lurchCounter);
            long ship = shipIdHint;
            // Both 0 and long.MinValue are treated as "no ship given" and fall back to the trace's
            // own target, so a marker is always attributed to a ship.
            if (ship == 0 || ship == long.MinValue) ship = ShipEventLog.ActiveTarget.Item2;
            ShipEventLog.EmitLurchMarker(ship, seq, note);

            // The render frame is read only for the chat echo; it is not passed into the emitted
            // record.
            long frame = ClientRenderFrameCounter.Counter;
            return string.IsNullOrEmpty(note)
                ? $"[ralurch] Marked lurch #{seq} on ship {ship} at render frame {frame}."
                : $"[ralurch] Marked lurch #{seq} on ship {ship} at render frame {frame} ({note}).";
        }

        public static TextCommandResult HandleLurch(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player == null)
                return TestOutput.Error("This command must be run by an in-game player.");
            ICoreServerAPI sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return TestOutput.Error("Could not resolve server API.");

            string note = null;
            // A blank or whitespace-only note is dropped to null so the reply takes the short form
            // without an empty "()" suffix.
            if (args.ArgCount >= 1 && args[0] is string n && !string.IsNullOrWhiteSpace(n))
                note = n.Trim();

            // The hint is always the active target here, so the handler never marks a ship other
            // than the one being traced.
            string msg = MarkLurch(ShipEventLog.ActiveTarget.Item2, note);
            CommandLogHelper.DumpToServerLog(sapi, "ship/lurch", msg);
            return TestOutput.Success(msg);
        }
    }
}
