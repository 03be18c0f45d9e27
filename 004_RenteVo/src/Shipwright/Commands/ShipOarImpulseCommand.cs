/*
 * Reads or switches the oar-thrust delivery mode held in the shared static
 * OarImpulseDelivery.Mode, which other code reads when it applies thrust. The handler first
 * requires an in-game player and a server API. It then either returns a status report or parses
 * one token into an OarImpulseMode and writes it. Status and switch replies are echoed to the
 * server log and returned to chat.
 */
using System;
using RenteVo.Commands;
using RenteVo.Shipwright.Fixtures;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Live switch for how oar thrust is delivered. No argument reports
    /// the current mode; <c>spread</c> or <c>burst</c> flips it. Takes effect
    /// from the next stroke and reverts on restart.
    /// </summary>
    public static class ShipOarImpulseCommand
    {
        public static TextCommandResult HandleOarImpulse(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player == null)
                return TestOutput.Error("This command must be run by an in-game player.");
            ICoreServerAPI sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return TestOutput.Error("Could not resolve server API.");

            // A missing first argument, or one that is not a string, is treated as a status query,
            // not as a usage error.
            if (args.ArgCount < 1 || !(args[0] is string arg))
            {
                string status = BuildStatusReport();
                CommandLogHelper.DumpToServerLog(sapi, "ship/oar-impulse", status);
                return TestOutput.Success(status);
            }

            // Trimmed and lowercased so " BURST " matches; several aliases map to each mode, e.g.
            // "jolt" gives Burst and "smooth" gives Spread.
            string token = arg.Trim().ToLowerInvariant();
            // Nullable so the default branch can mark an unrecognised token without picking a
            // mode.
            OarImpulseMode? parsed;
            switch (token)
            {
                case "spread":
                case "smooth":
                case "drive":
                    parsed = OarImpulseMode.Spread;
                    break;
                case "burst":
                case "jolt":
                case "v1":
                case "old":
                    parsed = OarImpulseMode.Burst;
                    break;
                default:
                    parsed = null;
                    break;
            }

            // An unknown token returns an error without touching Mode and without a server-log
            // entry, unlike the status and switch paths.
            if (parsed == null)
            {
                return TestOutput.Error(
                    $"Unknown oar impulse mode '{token}'. Valid: 'spread' (paid across the drive, " +
                    "current default), 'burst' (one jolt at the finish, pre-M5.31).");
            }

            // Captured before the write so the reply shows the transition, e.g. "Spread -> Burst";
            // choosing the current mode again still succeeds and reports "Spread -> Spread".
            OarImpulseMode before = OarImpulseDelivery.Mode;
            OarImpulseDelivery.Mode = parsed.Value;
            string msg = $"Oar impulse: {before} -> {parsed.Value}. " +
                (parsed.Value == OarImpulseMode.Spread
                    ? "Thrust is now paid in ~12 instalments across the 0.6 s drive."
                    : "Thrust now lands whole at the finish (the pre-M5.31 jolt).") +
                " Same total either way; effect from the next stroke.";
            CommandLogHelper.DumpToServerLog(sapi, "ship/oar-impulse", msg);
            return TestOutput.Success(msg);
        }

        /// <summary>
        /// Only the first line of the report depends on the current mode; the rest is fixed text.
        /// </summary>
        private static string BuildStatusReport()
        {
            OarImpulseMode mode = OarImpulseDelivery.Mode;
            string spread =
                "  Spread -- thrust paid once per manned tick while the blade is in the water " +
                "(~12 instalments over the 0.6 s drive). Solo Novice clean stroke: ~0.65 b/s " +
                "per instalment. Peak ~0.82x the stroke impulse.";
            string burst =
                "  Burst  -- whole stroke lands in one tick at the finish (pre-M5.31). Solo " +
                "Novice clean stroke: a single +7.8 b/s step. Peak ~1.09x the stroke impulse.";
            return
                $"Current oar impulse mode: {mode}\n" +
                "Modes:\n" +
                spread + "\n" +
                burst + "\n" +
                "Total thrust and AVERAGE speed are identical in both modes -- only the peak and\n" +
                "the per-tick step differ, so this is a feel toggle, not a balance one.\n" +
                "Flip via: /ra ship oar-impulse spread  OR  /ra ship oar-impulse burst";
        }
    }
}
