using System;
using System.Text;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// Test / debug commands for the ley-line subsystem (green flashes,
    /// ritual cooldowns). These are pure operational commands with no
    /// gameplay use.
    /// </summary>
    public static class LeyLineTestCommands
    {
        /// <summary>
        /// /ra flashreset — clear all persistent per-hotspot green-flash
        /// cooldowns. Useful for:
        ///   * QA loops where you spam ticks waiting for a flash to fire,
        ///     and don't want the previous run's cooldown blocking rolls.
        ///   * Reconfiguring GreenFlashCooldownDays mid-session and wanting
        ///     the change to take effect immediately.
        /// The command logs the count cleared for traceability.
        /// </summary>
        public static TextCommandResult HandleFlashReset(TextCommandCallingArgs args)
        {
            // sapi may be null when the caller has no entity; it is still passed to the log helper
            // on every path.
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            var flash = RenteVoModSystem.GreenFlashSys;
            if (flash == null)
            {
                string msg = "flashreset: GreenFlashSystem is not initialized "
                           + "(server-side only).";
                CommandLogHelper.DumpToServerLog(sapi, "flashreset", msg);
                return TestOutput.Error(msg);
            }
            // Clears all hotspots' flash cooldowns at once; the returned count goes into both the
            // reply and the log.
            int cleared = flash.ClearAllFlashCooldowns();
            string reply = $"flashreset: cleared {cleared} flash cooldown(s). "
                         + "All hotspots are now eligible for green flashes.";
            CommandLogHelper.DumpToServerLog(sapi, "flashreset", reply);
            return TestOutput.Success(reply);
        }

        /// <summary>
        /// /ra flashstatus — report the current per-hotspot cooldown snapshot.
        /// Output one line per cooldown entry, expired entries marked as such.
        /// Useful for debugging "why won't it flash" and for verifying
        /// persistence across save/reload.
        /// </summary>
        public static TextCommandResult HandleFlashStatus(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            var flash = RenteVoModSystem.GreenFlashSys;
            if (flash == null)
            {
                string msg = "flashstatus: GreenFlashSystem is not initialized "
                           + "(server-side only).";
                CommandLogHelper.DumpToServerLog(sapi, "flashstatus", msg);
                return TestOutput.Error(msg);
            }
            var config = RenteVoModSystem.Config;
            // The configured cooldown length is passed in, so a row's remaining time follows the
            // current config, not the value in use when the flash fired.
            var rows = flash.GetActiveCooldowns(config.GreenFlashCooldownDays);
            // An empty list is reported as success, not as an error.
            if (rows.Count == 0)
            {
                string empty = "flashstatus: no green-flash cooldowns active. "
                             + "Every hotspot is eligible to fire.";
                CommandLogHelper.DumpToServerLog(sapi, "flashstatus", empty);
                return TestOutput.Success(empty);
            }

            // Cap output so huge maps don't blow out the chat log. 20 lines is
            // enough to spot-check a handful of hotspots.
            const int MaxLines = 20;
            // Only the first 20 rows are printed; the header still gives the full count and a
            // trailer gives how many were left out.
            int shown = Math.Min(rows.Count, MaxLines);
            var sb = new StringBuilder();
            sb.Append("flashstatus: ");
            sb.Append(rows.Count).Append(" ");
            // Builds "entry" for exactly one row and "entries" otherwise, including zero.
            sb.Append("cooldown entr").Append(rows.Count == 1 ? "y" : "ies");
            sb.Append(" (cooldown window: ").Append(config.GreenFlashCooldownDays);
            sb.Append(" days).");
            for (int i = 0; i < shown; i++)
            {
                var row = rows[i];
                sb.Append('\n');
                sb.Append("  [").Append(row.TileKey).Append("] ");
                // Zero or negative remaining days are shown as expired instead of as a countdown.
                if (row.DaysRemaining > 0.0)
                {
                    sb.Append(row.DaysRemaining.ToString("F1"));
                    sb.Append("d remaining");
                }
                else
                {
                    sb.Append("EXPIRED (will prune at next save)");
                }
                sb.Append(" (last flash day ").Append(row.LastFlashDay.ToString("F1"));
                sb.Append(")");
            }
            if (rows.Count > shown)
            {
                sb.Append('\n');
                sb.Append("  ... and ").Append(rows.Count - shown).Append(" more not shown.");
            }
            string reply = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "flashstatus", reply);
            return TestOutput.Success(reply);
        }

        /// <summary>
        /// /ra leydrain — mark the hotspot tile the caller is standing on (or
        /// closest to) as exhausted for ritual casting, as a ritual cast there
        /// would. Useful for testing ritual rejection / multi-caster scenarios
        /// without having to cast many successful rituals back-to-back.
        ///
        /// Tile index is computed from the caller's current position using
        /// the configured tile-size + jitter.
        /// </summary>
        public static TextCommandResult HandleLeyDrain(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            var player = args.Caller.Player;
            if (player?.Entity == null)
            {
                string msg = "leydrain: caller has no entity.";
                CommandLogHelper.DumpToServerLog(sapi, "leydrain", msg);
                return TestOutput.Error(msg);
            }
            var tracker = RenteVoModSystem.LeyLineCooldowns;
            if (tracker == null)
            {
                string msg = "leydrain: LeyLineCooldownTracker is not initialized "
                           + "(server-side only).";
                CommandLogHelper.DumpToServerLog(sapi, "leydrain", msg);
                return TestOutput.Error(msg);
            }

            // Switch to server-side API for position + world mutation.
            sapi = (ICoreServerAPI)player.Entity.World.Api;
            var config = RenteVoModSystem.Config;
            long seed = sapi.World.Seed;
            double totalDays = sapi.World.Calendar.TotalDays;
            double cx = player.Entity.Pos.X;
            double cz = player.Entity.Pos.Z;

            // DrainHotspot receives the current in-game day as the start of the cooldown, and tile
            // size and jitter to snap the position to a tile.
            string tileKey = tracker.DrainHotspot(seed, cx, cz, totalDays,
                config.LeyLineTileSize, config.LeyLineJitter);
            // The intensity is only reported back; it does not affect whether the drain happens.
            double intensity = LeyLineSystem.GetIntensityAt(
                seed, cx, cz,
                config.LeyLineTileSize,
                config.LeyLineCoreRadius,
                config.LeyLineFalloffRadius,
                config.LeyLineJitter);
            string reply =
                $"leydrain: exhausted hotspot [{tileKey}] " +
                $"(intensity at your pos: {intensity:F3}). " +
                $"Ritual cooldown: {config.LeyLineCooldownDays:F1} in-game days. " +
                "Use /ra leyrecharge to clear.";
            CommandLogHelper.DumpToServerLog(sapi, "leydrain", reply);
            return TestOutput.Success(reply);
        }

        /// <summary>
        /// /ra leyrecharge — clear ritual cooldown on the hotspot the caller
        /// is standing on (or closest to), making it immediately reusable.
        /// Paired with /ra leydrain for round-trip testing. Does NOT touch
        /// the unrelated green-flash cooldown (see /ra flashreset for that).
        /// </summary>
        public static TextCommandResult HandleLeyRecharge(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            var player = args.Caller.Player;
            if (player?.Entity == null)
            {
                string msg = "leyrecharge: caller has no entity.";
                CommandLogHelper.DumpToServerLog(sapi, "leyrecharge", msg);
                return TestOutput.Error(msg);
            }
            var tracker = RenteVoModSystem.LeyLineCooldowns;
            if (tracker == null)
            {
                string msg = "leyrecharge: LeyLineCooldownTracker is not initialized "
                           + "(server-side only).";
                CommandLogHelper.DumpToServerLog(sapi, "leyrecharge", msg);
                return TestOutput.Error(msg);
            }

            sapi = (ICoreServerAPI)player.Entity.World.Api;
            var config = RenteVoModSystem.Config;
            long seed = sapi.World.Seed;
            double cx = player.Entity.Pos.X;
            double cz = player.Entity.Pos.Z;

            // A null result means the snapped tile had no ritual cooldown to clear.
            string recharged = tracker.RechargeHotspot(
                seed, cx, cz,
                config.LeyLineTileSize, config.LeyLineJitter);
            if (recharged != null)
            {
                string reply = "leyrecharge: recharged hotspot [" + recharged + "]. "
                             + "It is now eligible for rituals and green flashes.";
                CommandLogHelper.DumpToServerLog(sapi, "leyrecharge", reply);
                return TestOutput.Success(reply);
            }
            // Nothing on cooldown at the exact snapped tile. Tell the caller
            // which tile was closest so they can iterate.
            var (bestX, bestZ, _) = LeyLineSystem.FindNearestHotspot(
                seed, cx, cz, config.LeyLineTileSize, config.LeyLineJitter);
            // FloorDiv maps negative coordinates to the correct tile; plain division would round
            // -1 toward tile 0 instead of -1.
            int tileX = LeyLineSystem.FloorDiv((int)Math.Floor(bestX), config.LeyLineTileSize);
            int tileZ = LeyLineSystem.FloorDiv((int)Math.Floor(bestZ), config.LeyLineTileSize);
            string miss = $"leyrecharge: nearest hotspot [{tileX},{tileZ}] "
                        + "was not on ritual cooldown — nothing to clear.";
            CommandLogHelper.DumpToServerLog(sapi, "leyrecharge", miss);
            // A miss is still returned as success, because clearing nothing is not treated as a
            // failure.
            return TestOutput.Success(miss);
        }
    }
}
