using System.Linq;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Server command `/ritapoth ship resurrect [config-id] [player-name]`, plus
    /// `/ritapoth ship resurrect-dry [config-id] [player-name]` for a read-only run.
    ///
    /// Drives the Lazarus reassembly through <see cref="LazarusProtocol"/>.
    ///
    /// The optional player-name argument lets the operator run the command for another
    /// online player. When provided, the server resolves the named online player and
    /// hands it to the reassembly; otherwise no player is passed.
    /// </summary>
    public static class ShipResurrectCommand
    {
        /// <summary>
        /// Real reassembly (default).
        /// </summary>
        public static TextCommandResult HandleResurrect(TextCommandCallingArgs args)
            => RunResurrect(args, dryRun: false);

        /// <summary>
        /// Dry run of the reassembly; returns the LazarusReport.
        /// </summary>
        public static TextCommandResult HandleResurrectDry(TextCommandCallingArgs args)
            => RunResurrect(args, dryRun: true);

        private static TextCommandResult RunResurrect(TextCommandCallingArgs args, bool dryRun)
        {
            // Only in-game players pass; console or other non-player callers are rejected before
            // anything runs, even when a player-name argument names someone else.
            if (!(args.Caller.Player is IServerPlayer serverPlayer))
            {
                return TestOutput.Error(
                    "This command must be run by an in-game player.");
            }

            // The server API is taken from the caller's own entity, so a player without a loaded
            // entity ends here with an error.
            ICoreServerAPI sapi = serverPlayer.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
            {
                return TestOutput.Error("Could not resolve server API from caller.");
            }

            // Args: [config-id int optional], [player-name string optional].
            long? callerOriginConfigId = null;
            // A missing or non-long first argument leaves the config id null rather than failing.
            if (args.ArgCount >= 1 && args[0] is string w && long.TryParse(w, out long val))
            {
                callerOriginConfigId = val;
            }

            string targetPlayerName = args.ArgCount >= 2 ? args[1] as string : null;
            IServerPlayer wrangler = null;
            // An empty name is treated the same as no name, so no player is handed on.
            if (!string.IsNullOrEmpty(targetPlayerName))
            {
                // Matching is exact apart from case; the first online match wins if two names
                // differ only in case.
                wrangler = sapi.World.AllOnlinePlayers
                    .OfType<IServerPlayer>()
                    .FirstOrDefault(p => string.Equals(p.PlayerName, targetPlayerName, System.StringComparison.OrdinalIgnoreCase));
                if (wrangler == null)
                {
                    return TestOutput.Error(
                        $"No online player matches name '{targetPlayerName}'. Names are case-insensitive but must be exact.");
                }
            }

            LazarusReport report = LazarusProtocol.Run(
                sapi,
                callerOriginConfigId,
                wrangler,
                dryRun: dryRun);

            string output = report.Format();

            // Separate log keys keep dry runs apart from real reassemblies in the server log.
            string logKey = dryRun ? "ship/resurrect-dry" : "ship/resurrect";
            // The report is logged before the result is chosen, so failed runs are recorded too.
            CommandLogHelper.DumpToServerLog(sapi, logKey, output);

            // Err-vs-success is determined by the report's HardError flag.
            if (!report.HardError)
            {
                return TestOutput.Success(output);
            }
            return TestOutput.Error(output);
        }
    }
}
