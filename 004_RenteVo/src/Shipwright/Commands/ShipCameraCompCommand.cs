using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Patches;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Server-command surface for the on-deck rider vibration fix.
    /// Mirrors the runtime API exposed by
    /// <see cref="ShipCameraCompensationHelper"/>.
    ///
    /// Subcommands:
    ///   status (default) — print enabled state + diagnostic counters
    ///   on                — enable the patch live
    ///   off               — disable the patch
    ///   reset             — zero counters
    ///
    /// Usage on a live server (must be ON DECK of a moving ship):
    ///
    ///   /ra ship camera-comp status
    ///       Confirm the patch is loaded and read the LastShiftMagnitude /
    ///       PlayerSnapshotPushes counters.
    ///
    ///   /ra ship camera-comp off     -> revert to vanilla behaviour
    ///   /ra ship camera-comp on      -> re-enable
    ///
    /// LagMs and MaxShiftBlocks are constants in the helper, not
    /// user-tunable knobs.
    /// </summary>
    public static class ShipCameraCompCommand
    {
        public static TextCommandResult HandleCameraComp(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                return TestOutput.Error("This command must be run by an in-game player.");
            }

            ICoreServerAPI sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
            {
                return TestOutput.Error("Could not resolve server API.");
            }

            // Default action = status; allow `/ra ship camera-comp` with no
            // explicit subcommand for the common "is it on?" query.
            string cmd = "status";
            // A missing or blank first argument keeps the default; input is trimmed and
            // lower-cased, so "ON" and " on " both enable.
            if (args.ArgCount >= 1 && args[0] is string rawCmd && !string.IsNullOrWhiteSpace(rawCmd))
            {
                cmd = rawCmd.Trim().ToLowerInvariant();
            }

            switch (cmd)
            {
                case "on":
                    ShipCameraCompensationHelper.Enabled = true;
                    // Each state-changing case falls through to status so every change is followed
                    // by the same report.
                    goto case "status";
                case "off":
                    ShipCameraCompensationHelper.Enabled = false;
                    goto case "status";
                case "reset":
                    ShipCameraCompensationHelper.Reset();
                    goto case "status";
                case "status":
                default:
                    break;
            }

            // Unknown words pass through the switch via default without changing anything, then
            // are rejected here before any output is built.
            if (cmd != "status" && cmd != "on" && cmd != "off" && cmd != "reset")
            {
                return TestOutput.Error(
                    $"Unknown subcommand '{cmd}'. Valid: on, off, status, reset.");
            }

            var sb = new StringBuilder();
            sb.AppendLine("/ra ship camera-comp (M5.19 -- on-deck rider vibration fix, v2/Option C):");
            sb.AppendLine($"  Enabled:        {ShipCameraCompensationHelper.Enabled}");
            sb.AppendLine($"  LagMs:          {Behaviors.EntityBehaviorShipVisualSmoothing.SmoothingLagMs} ms " +
                          $"(backward-time lerp lag; matches ship's smoothing layer)");
            sb.AppendLine($"  MaxShiftBlocks: {ShipCameraCompensationHelper.MaxShiftBlocks:F3} " +
                          $"(safety clamp; shifts beyond this are dropped)");
            sb.AppendLine();
            // Counters are shared state in the helper and are cleared only by the reset
            // subcommand, not by on or off.
            sb.AppendLine("Counters since install or last reset:");
            sb.AppendLine($"  PrefixFires:               {ShipCameraCompensationHelper.Diag_PrefixFires}  " +
                          $"(every Camera.Update on a PlayerCamera)");
            sb.AppendLine($"  DisabledSkips:             {ShipCameraCompensationHelper.Diag_DisabledSkips}  " +
                          $"(kill-switch off -- subset of PrefixFires)");
            sb.AppendLine($"  NotOnDeckSkips:            {ShipCameraCompensationHelper.Diag_NotOnDeckSkips}  " +
                          $"(player not on a chunky-ship)");
            sb.AppendLine($"  PlayerBufferUnderrun:      {ShipCameraCompensationHelper.Diag_PlayerBufferUnderrun}  " +
                          $"(buffer too sparse to lerp -- usually startup transient)");
            sb.AppendLine($"  PlayerSnapshotPushes:      {ShipCameraCompensationHelper.Diag_PlayerSnapshotPushes}  " +
                          $"(server-pose packets received; should grow ~15/sec)");
            sb.AppendLine($"  AppliedShifts:             {ShipCameraCompensationHelper.Diag_AppliedShifts}  " +
                          $"(compensation actually applied)");
            sb.AppendLine($"  ClampedShifts:             {ShipCameraCompensationHelper.Diag_ClampedShifts}  " +
                          $"(safety clamp tripped -- e.g. just stepped off deck)");
            sb.AppendLine($"  LastShiftMagnitude:        {ShipCameraCompensationHelper.Diag_LastShiftMagnitude:F4} blocks  " +
                          $"(magnitude of the last computed shift)");
            sb.AppendLine();

            if (ShipCameraCompensationHelper.Enabled)
            {
                sb.AppendLine("Hint: stand on a moving ship; LastShiftMagnitude should");
                sb.AppendLine("track ~0.07 RMS at throttle 5, scaling linearly with speed.");
            }
            else
            {
                sb.AppendLine("Hint: /ra ship camera-comp on   -- enable the patch live.");
            }

            string result = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/camera-comp", result);
            return TestOutput.Success(result);
        }
    }
}
