using System;
using System.Linq;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Dry-runnable sweep over <see cref="ShipPositionIndex"/> that drops entries
    /// pointing at ship IDs that no longer exist as alive entities in the world's
    /// LoadedEntities table.
    ///
    /// Entries whose id now resolves to a non-ship entity (id reuse) are reported
    /// separately and left in the index.
    ///
    /// Safe: a ghost entry is already unloadable; if a ship entity subsequently
    /// re-registers under the same id, the next save re-adds it.
    ///
    /// Usage:
    ///   /ra ship purge-ghosts                dry-run, list candidates with coords + last-updated
    ///   /ra ship purge-ghosts apply          apply changes - drop confirmed ghosts
    ///   /ra ship purge-ghosts &lt;shipId&gt;        single-id mode (no second arg) — apply purge
    ///                                        for one specific entry, skip the rest
    /// </summary>
    public static class ShipPurgeGhostsCommand
    {
        /// <summary>`/ra ship purge-ghosts [apply|&lt;shipId&gt;]` — see class docs.</summary>
        public static TextCommandResult HandlePurgeGhosts(TextCommandCallingArgs args)
        {
            // Only an in-game player can run this, because the server API is taken from the
            // caller's entity rather than from the args.
            var caller = args.Caller.Player as IServerPlayer;
            if (caller is null) return TestOutput.Error("This command must be run by an in-game player.");
            var sapi = caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null) return TestOutput.Error("Could not resolve server API from caller.");

            string? firstArg = args.ArgCount >= 1 ? args[0] as string : null;
            // Only "apply" in any letter case picks apply mode; any other non-empty first arg must
            // parse as a long or the command errors out.
            bool isApply = string.Equals(firstArg, "apply", StringComparison.OrdinalIgnoreCase);

            // Single-id mode: first arg is a ship id (not "apply"). Purges just that
            // entry; useful when the operator knows exactly which ship is bad.
            long? singleId = null;
            // A null or empty first arg runs the sweep as a dry-run, so the single-id path is
            // reached only through a numeric argument.
            if (!string.IsNullOrEmpty(firstArg) && !isApply)
            {
                if (long.TryParse(firstArg, out long parsed))
                    singleId = parsed;
                else
                    return TestOutput.Error(
                        $"Unrecognized arg '{firstArg}'. Usage: /ra ship purge-ghosts          (dry-run / list candidates), " +
                        $"/ra ship purge-ghosts apply    (purge all candidates), /ra ship purge-ghosts <shipid> (purge one specific entry).");
            }

            return singleId is null
                ? HandleSweep(sapi, isApply)
                : HandleSinglePurge(sapi, singleId.Value);
        }

        private static TextCommandResult HandleSinglePurge(ICoreServerAPI sapi, long shipId)
        {
            // A missing entry is reported as success rather than an error, so running the same
            // single-id purge twice is harmless.
            ShipPositionRecord? rec = ShipPositionIndex.Get(shipId);
            if (rec is null)
            {
                string noEntry = $"Ship #{shipId} is not in ShipPositionIndex; nothing to purge.";
                CommandLogHelper.DumpToServerLog(sapi, "ship/purge-ghosts", noEntry);
                return TestOutput.Success(noEntry);
            }

            // Liveness is sampled before Forget so the report can warn that an alive ship's entry
            // is dropped anyway; single-id mode never checks the entity type.
            bool wasAlive = sapi.World.GetEntityById(shipId) is not null;
            // Single-id mode removes the entry whether or not the entity exists, unlike the sweep,
            // which only removes entries with no entity at all.
            ShipPositionIndex.Forget(shipId);

            var sb = new StringBuilder();
            sb.AppendLine($"Purged index entry for ship #{shipId} " +
                  $"(was at ({rec.X:F1}, {rec.Y:F1}, {rec.Z:F1}), subDim {rec.SubDimensionId}, " +
                  $"last updated {rec.LastUpdatedIsoUtc}).");
            if (wasAlive)
            {
                sb.AppendLine(
                    $"  WARNING: ship entity #{shipId} is currently in LoadedEntities. " +
                    $"The index entry has been removed but the entity itself is alive. " +
                    $"It will re-add itself to the index on next save (via OnGameWorldSave iteration) -- " +
                    $"net effect: this purge is a no-op for an alive ship.");
            }

            string report = sb.ToString().TrimEnd();
            CommandLogHelper.DumpToServerLog(sapi, "ship/purge-ghosts", report);
            return TestOutput.Success(report);
        }

        private static TextCommandResult HandleSweep(ICoreServerAPI sapi, bool applyChanges)
        {
            // Snapshot the index first so we don't mutate it mid-iteration.
            var records = ShipPositionIndex.All().ToList();
            // An empty index returns before the report is built, so nothing is written to the
            // server log on this path.
            if (records.Count == 0)
                return TestOutput.Success("ShipPositionIndex is empty; nothing to scan.");

            var alive = new System.Collections.Generic.List<long>();
            var ghostRecords = new System.Collections.Generic.List<ShipPositionRecord>();
            var typeMismatches = new System.Collections.Generic.List<(ShipPositionRecord Rec, string ActualType)>();

            foreach (var rec in records)
            {
                var ent = sapi.World.GetEntityById(rec.ShipId);
                // Only a null lookup counts as a ghost; ids that resolve to any entity are never
                // purged here.
                if (ent is null)
                {
                    ghostRecords.Add(rec);
                }
                else if (ent is EntityChunkyShip)
                {
                    alive.Add(rec.ShipId);
                }
                else
                {
                    // Entity exists but isn't a ship — id-reuse mismatch. Only reported,
                    // for the operator's awareness.
                    typeMismatches.Add((rec, ent.GetType().Name));
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine(applyChanges
                ? $"Ghost-purge sweep: {records.Count} index entries scanned."
                : $"Ghost-purge DRY-RUN: {records.Count} index entries scanned.");
            sb.AppendLine();
            sb.AppendLine($"  Alive ships (skipped): {alive.Count}");
            // Alive ids are listed only for 1 to 8 ships, so a large fleet does not flood the
            // report.
            if (alive.Count > 0 && alive.Count <= 8)
                sb.AppendLine($"    ids: {string.Join(", ", alive.OrderBy(x => x))}");
            sb.AppendLine();
            sb.AppendLine($"  Ghost candidates: {ghostRecords.Count}");
            // The ISO timestamp strings are ordered as strings, which gives oldest first only
            // while every record uses the same ISO UTC format.
            foreach (var rec in ghostRecords.OrderBy(r => r.LastUpdatedIsoUtc))
            {
                // Cuts the timestamp to at most 23 characters for the report; shorter strings are
                // printed unchanged.
                string lastShort = rec.LastUpdatedIsoUtc.Length > 23
                    ? rec.LastUpdatedIsoUtc.Substring(0, 23) : rec.LastUpdatedIsoUtc;
                string posStr = $"({rec.X:F1}, {rec.Y:F1}, {rec.Z:F1})";
                sb.AppendLine(
                    $"    #{rec.ShipId,-5}  subDim={rec.SubDimensionId,-7}  " +
                    $"pos={posStr,-30}  last_updated={lastShort}");
            }

            if (typeMismatches.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"  ID-reuse mismatches: {typeMismatches.Count} " +
                      $"(index id refers to a non-ship entity)");
                foreach (var (rec, actualType) in typeMismatches)
                    sb.AppendLine($"    #{rec.ShipId}: now a {actualType}");
            }

            int purged = 0;
            if (applyChanges)
            {
                // ghostRecords comes from the snapshot taken above, so calling Forget here does
                // not change the collection being iterated.
                foreach (var rec in ghostRecords)
                {
                    ShipPositionIndex.Forget(rec.ShipId);
                    purged++;
                }
                sb.AppendLine();
                // Forget changes only the index in memory; the report tells the operator that a
                // world save is needed to persist it.
                sb.AppendLine($"  PURGED {purged} ghost entries from ShipPositionIndex. " +
                      $"Save the world to persist.");
            }
            else
            {
                sb.AppendLine();
                sb.AppendLine(ghostRecords.Count > 0
                    ? "  To actually purge, run: /ra ship purge-ghosts apply"
                    : "  No ghosts to purge. (No action needed.)");
            }

            string report = sb.ToString().TrimEnd();
            CommandLogHelper.DumpToServerLog(sapi, "ship/purge-ghosts", report);
            return TestOutput.Success(report);
        }
    }
}
