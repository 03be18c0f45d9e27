/*
 * Handles a chat command that reports or switches the process-wide pose mode held in
 * ShipwrightPoseConfig.Mode. With no argument it returns the current mode plus a legend. With one
 * argument it maps several aliases onto a mode, stores it, and returns a before/after
 * confirmation. Both outcomes are also written to the server log under the same key, while
 * unrecognised input returns an error and leaves the mode untouched.
 */
using System;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// `/ra ship pose-mode [lerped|tick]` — flip Shipwright pose-driver mode.
    ///
    /// Flips the runtime Render-thread parenting source between:
    ///  - Lerped (ship.Pos, per-frame smooth, current convention)
    ///  - TickAligned (dim.CurrentPos, 30Hz choppy, walker/wireframe/physics aligned)
    ///
    /// Atomic write to ShipwrightPoseConfig.Mode takes effect on next render
    /// frame for every attached chunk listener (no restart needed).
    /// </summary>
    public static class ShipPoseModeCommand
    {
        public static TextCommandResult HandlePoseMode(TextCommandCallingArgs args)
        {
            // The cast yields null for non-player callers such as the server console, which are
            // rejected here.
            var player = args.Caller.Player as IServerPlayer;
            if (player == null)
                return TestOutput.Error("This command must be run by an in-game player.");

            var sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return TestOutput.Error("Could not resolve server API.");

            // The pattern test also sends a first argument that is not a string down the status
            // path instead of failing.
            if (args.ArgCount < 1 || !(args[0] is string rawMode))
            {
                // No arg → report current mode + legend.
                string status = BuildStatusReport();
                CommandLogHelper.DumpToServerLog(sapi, "ship/pose-mode", status);
                return TestOutput.Success(status);
            }

            // Trimming and lower-casing lets input like " Tick " or "LERPED" match the aliases
            // below.
            string normalized = rawMode.Trim().ToLowerInvariant();
            // A nullable result lets unknown text fall through to null; for example "smooth" maps
            // to Lerped and "choppy" to TickAligned.
            ShipwrightPoseConfig.PoseMode? newMode = normalized switch
            {
                "lerped" or "smooth" or "lerp" => ShipwrightPoseConfig.PoseMode.Lerped,
                "choppy" or "tick" or "tickaligned" or "tick-aligned" => ShipwrightPoseConfig.PoseMode.TickAligned,
                _ => null
            };

            if (newMode == null)
            {
                return TestOutput.Error(
                    $"Unknown pose mode '{normalized}'. Valid: 'lerped' (smooth, current bug), 'tick' (choppy, aligned).");
            }

            // Reading before writing lets the confirmation show the transition, e.g. "Lerped ->
            // TickAligned"; re-selecting the current mode still succeeds and reports "Lerped ->
            // Lerped".
            ShipwrightPoseConfig.PoseMode previous = ShipwrightPoseConfig.Mode;
            ShipwrightPoseConfig.Mode = newMode.Value;

            string confirm =
                $"PoseMode: {previous} -> {newMode.Value}. " +
                (newMode.Value == ShipwrightPoseConfig.PoseMode.Lerped
                    ? "Chunks now render at lerped ship.Pos (smooth motion, dual-pose lag)."
                    : "Chunks now render at dim.CurrentPos (choppy ~30Hz, fully aligned).") +
                " Effect on next render frame.";

            CommandLogHelper.DumpToServerLog(sapi, "ship/pose-mode", confirm);
            return TestOutput.Success(confirm);
        }

        private static string BuildStatusReport()
        {
            var current = ShipwrightPoseConfig.Mode;
            var sb = new StringBuilder();
            // Lines are joined with "\n", and the final line gets none, so the report has no
            // trailing newline.
            sb.Append($"Current PoseMode: {current}\n");
            sb.Append("Modes:\n");
            sb.Append("  Lerped     -- chunks render at ship.Pos (per-render-frame lerp). Smooth visible motion. Dual-pose lag remains: player physics ticks at ~30 Hz while chunks lerp at render rate, so player can briefly clip into deck during peak motion.\n");
            sb.Append("  TickAligned -- chunks render at dim.CurrentPos (server-tick rate). Choppy visible motion (~30 updates/sec). Walker/wireframe/physics-deck all read the same value, no dual-pose mismatch.");
            sb.Append("\nFlip via: /ra ship pose-mode lerped  OR  /ra ship pose-mode tick");
            return sb.ToString();
        }
    }
}
