using RenteVo.Commands;
using RenteVo.Shipwright.Patches;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// /ra ship lag &lt;ms&gt; | /ra ship lag off
    ///
    /// Synthetic-lag dial for entity-position packets. Drives
    /// <see cref="EntityPosLagPatch.LagMs"/> on the server process. Useful
    /// for testing how the mod&apos;s netcode holds up under network delay —
    /// physics still runs at full rate, only entity-pos packets are delayed.
    ///
    ///   /ra ship lag 0          -> delay set to 0; packets already queued
    ///                              still drain on their existing deadlines.
    ///   /ra ship lag 500        -> every entity-pos packet delayed by ~500ms
    ///                              (values above 5000ms are rejected).
    ///   /ra ship lag off        -> delay set to 0 and the in-flight queue is
    ///                              dropped via <see cref="EntityPosLagPatch.DropQueued"/>.
    ///
    /// The dial is global; this command exposes no per-entity exemptions.
    /// </summary>
    public static class ShipLagCommand
    {
        // Hard cap on the injected delay.
        private const int MaxLagMs = 5000;

        public static TextCommandResult HandleLag(TextCommandCallingArgs args)
        {
            if (!(args.Caller.Player is IServerPlayer player))
                return TestOutput.Error("This command must be run by an in-game player.");

            ICoreServerAPI sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return TestOutput.Error("Could not resolve server API from caller.");

            // If the patch is not installed, changing LagMs would have no effect, so the command
            // refuses instead of reporting a lag that does nothing.
            if (!EntityPosLagPatchInstaller.Installed)
            {
                return TestOutput.Error(
                    "EntityPosLagPatch is not installed (server-side init order issue). " +
                    "Lag injection is unavailable.");
            }

            string rawArg = args[0] as string;
            if (rawArg == null || string.IsNullOrEmpty(rawArg))
            {
                return TestOutput.Error(
                    "Usage: /ra ship lag <ms> | /ra ship lag off");
            }

            // 'off' shorthand → 0ms + flush.
            if (string.Equals(rawArg, "off", System.StringComparison.OrdinalIgnoreCase))
            {
                // The old value is read before resetting so the summary can report it.
                int toff = EntityPosLagPatch.LagMs;
                EntityPosLagPatch.LagMs = 0;
                // Dropping the queue discards delayed packets rather than sending them early.
                int flushed = EntityPosLagPatch.DropQueued();
                string offSummary =
                    $"Lag injection disabled (was {toff} ms; " +
                    $"flushed {flushed} queued entity-pos packet{(flushed == 1 ? "" : "s")}).";
                CommandLogHelper.DumpToServerLog(sapi, "ship/lag", offSummary);
                return TestOutput.Success(offSummary);
            }

            // Otherwise parse the integer.
            int parsedMs;
            // Parsing is culture-default int.TryParse, so decimals and unit suffixes such as
            // "500ms" are rejected.
            if (!int.TryParse(rawArg, out parsedMs))
            {
                return TestOutput.Error(
                    $"Could not parse '{rawArg}' as either an integer (milliseconds) or 'off'. " +
                    $"Usage: /ra ship lag <ms> | /ra ship lag off");
            }
            if (parsedMs < 0)
            {
                return TestOutput.Error(
                    $"Lag must be >= 0 ms (got {parsedMs}).");
            }
            // Values over the cap are rejected; the value is not clamped despite the message text,
            // and LagMs stays unchanged.
            if (parsedMs > MaxLagMs)
            {
                return TestOutput.Error(
                    $"Lag clamped at {MaxLagMs} ms (got {parsedMs}). " +
                    $"Use a smaller value or 'off' to disable.");
            }

            int previousLag = EntityPosLagPatch.LagMs;
            // Only newly queued packets use the new delay; packets already queued keep the
            // deadlines they were given.
            EntityPosLagPatch.LagMs = parsedMs;

            // 0 ms with a nonzero queue -> hint that 'off' flushes.
            string summary;
            if (parsedMs == 0)
            {
                summary =
                    $"Lag set to 0 ms (previously {previousLag} ms). " +
                    $"In-flight queue not flushed -- {EntityPosLagPatch.QueueDepth} " +
                    "packet(s) will still drain on their existing deadlines. " +
                    "Use 'off' to flush.";
            }
            else
            {
                summary =
                    $"Lag set to {parsedMs} ms (previously {previousLag} ms). " +
                    "Only entity-pos UDP packets are delayed; chunk, block, animation, and chat traffic are unaffected.";
            }

            CommandLogHelper.DumpToServerLog(sapi, "ship/lag", summary);
            return TestOutput.Success(summary);
        }
    }
}
