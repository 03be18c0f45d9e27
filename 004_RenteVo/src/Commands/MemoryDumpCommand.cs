using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using RenteVo.Diagnostics;

namespace RenteVo.Commands
{
    /// <summary>
    /// /ra mem subcommands. Exposes the memory diagnostic instruments:
    /// on-demand snapshot capture, runtime watch toggle with explicit
    /// reset semantics, heavyweight GC dump, and provider listing.
    /// </summary>
    public static class MemoryDumpCommand
    {
        /// <summary>
        /// /ra mem snapshot - force a snapshot right now, regardless of
        /// whether the scheduled cadence is firing. Useful for "I just
        /// made a change, show me the current state" without waiting for
        /// the next scheduled capture.
        /// </summary>
        public static TextCommandResult HandleSnapshot(TextCommandCallingArgs args)
        {
            // The scheduler is null when it was never set up, so every mem handler except
            // providers checks it first.
            MemorySnapshotScheduler sched = RenteVoModSystem.ServerMemoryScheduler;
            if (sched == null)
            {
                return TextCommandResult.Error(
                    "Memory snapshot scheduler is not initialised on this server. " +
                    "Check the server log for a [RA:mem] startup line.");
            }

            // Runs even when the watch is off, as stated for HandleWatch.
            sched.ForceCaptureNow();
            return TextCommandResult.Success(
                "Memory snapshot written to server-main.log. " +
                "Tail the log and grep [RA:mem] to see it.");
        }

        /// <summary>
        /// /ra mem watch [on|off|reset] - toggle the runtime override on
        /// the scheduler. With no argument, prints current state.
        ///
        ///   "on"    -> override = true.
        ///   "off"   -> override = false.
        ///   "reset" -> override cleared; the scheduler reverts to the
        ///              config-derived value.
        ///
        /// /ra mem snapshot does not check this state, so captures can
        /// still be taken on demand while the watch is off.
        /// </summary>
        public static TextCommandResult HandleWatch(TextCommandCallingArgs args)
        {
            MemorySnapshotScheduler sched = RenteVoModSystem.ServerMemoryScheduler;
            if (sched == null)
            {
                return TextCommandResult.Error(
                    "Memory snapshot scheduler is not initialised on this server.");
            }

            // A missing argument becomes empty, and trimming plus lower-casing lets " ON " match
            // "on". Unlike ToggleBool, unknown words are rejected with a usage error instead of
            // being read as off.
            string raw = (args[0] as string) ?? string.Empty;
            switch (raw.Trim().ToLowerInvariant())
            {
                case "":
                    return TextCommandResult.Success(
                        "Memory snapshot watch is currently " +
                        (sched.IsEnabled ? "ON" : "OFF") + ".");

                case "on":
                    sched.SetEnabledOverride(true);
                    return TextCommandResult.Success(
                        "Memory snapshot watch ON (runtime override).");

                case "off":
                    sched.SetEnabledOverride(false);
                    return TextCommandResult.Success(
                        "Memory snapshot watch OFF (runtime override).");

                case "reset":
                    // Passing null clears the override rather than setting it to false; IsEnabled
                    // is read afterwards so the reply shows the value that actually results.
                    sched.SetEnabledOverride(null);
                    return TextCommandResult.Success(
                        "Memory snapshot watch override cleared; now using " +
                        "config-derived value (" +
                        (sched.IsEnabled ? "ON" : "OFF") + ").");

                default:
                    return TextCommandResult.Error(
                        "Usage: /ra mem watch [on|off|reset]");
            }
        }

        /// <summary>
        /// /ra mem gc-dump - heavyweight. Writes a GC dump through
        /// GcDumpWriter and reports where it was written.
        /// </summary>
        public static TextCommandResult HandleGcDump(TextCommandCallingArgs args)
        {
            // Depends on the caller having an entity, so callers with no entity get the error
            // below.
            ICoreServerAPI sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
            {
                return TextCommandResult.Error(
                    "Could not resolve the server API for this caller.");
            }

            // Exceptions are caught and turned into a chat error, so a failed dump does not
            // propagate out of the command handler.
            try
            {
                string zipPath = GcDumpWriter.WriteDump(sapi);
                return TextCommandResult.Success("Wrote GC dump to " + zipPath);
            }
            catch (System.Exception ex)
            {
                return TextCommandResult.Error(
                    "GC dump failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// /ra mem providers - list currently-registered memory snapshot
        /// providers. Used to confirm wire-up during smoke tests.
        /// </summary>
        public static TextCommandResult HandleProviders(TextCommandCallingArgs args)
        {
            List<(string localName, string owningMod)> providers =
                MemorySnapshotRegistry.ListRegistered();

            if (providers.Count == 0)
            {
                return TextCommandResult.Success(
                    "No memory snapshot providers are currently registered.");
            }

            var sb = new StringBuilder();
            sb.AppendLine($"Registered memory snapshot providers ({providers.Count}):");
            foreach ((string localName, string owningMod) in providers)
            {
                sb.AppendLine($"  {owningMod}/{localName}");
            }
            // TrimEnd removes the newline left by the last AppendLine.
            return TextCommandResult.Success(sb.ToString().TrimEnd());
        }

    }
}
