/*
 * Implements four server-side chat commands that save, compare, list and delete ship snapshots
 * kept as "<name>.json" files in the directory returned by ShipSnapshot.GetSnapshotsDirectory.
 * Each handler first requires an in-game player and a server API, then checks its arguments before
 * touching disk. Capture and file writing go through ShipSnapshot, comparison text comes from
 * ShipSnapshotDiff, and each handler that reaches its report writes it to the server log through
 * CommandLogHelper before returning it. The only state shared between handlers is the compiled
 * name pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Commands: /ra ship snapshot &lt;ship_id&gt; &lt;name&gt;, /ra ship snapshot-diff &lt;name1&gt; &lt;name2&gt;,
    /// /ra ship snapshot-list, /ra ship snapshot-delete &lt;name&gt;.
    /// </summary>
    public static class ShipSnapshotCommand
    {
        /// <summary>
        /// Anchored pattern: the whole name must be 1 to 64 ASCII letters, digits, underscores or
        /// hyphens, so "a.b" or "../x" fail. Because the name becomes a file name by appending
        /// ".json", this limits it to one plain file name in the snapshots directory.
        /// </summary>
        private static readonly Regex NameValidator = new(@"^[a-zA-Z0-9_-]{1,64}$", RegexOptions.Compiled);

        // ---------- /ra ship snapshot <ship_id> <name> ----------

        public static TextCommandResult HandleSnapshot(TextCommandCallingArgs args)
        {
            var sp = args.Caller.Player as IServerPlayer;
            if (sp == null)
                return TestOutput.Error("This command must be run by an in-game player.");

            var sapi = sp.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return TestOutput.Error("Could not resolve server API.");

            // Both arguments must arrive as strings. The ship id is not parsed here;
            // ShipIdResolver interprets it and supplies its own error text on failure.
            if (!(args.ArgCount >= 2 && args[0] is string shipIdArg && args[1] is string name))
                return TestOutput.Error(
                    "Usage: /ra ship snapshot <shipid> <name>. " +
                    "Use /ra ship list to find loaded ship ids.");

            if (!NameValidator.IsMatch(name))
                return TestOutput.Error(
                    $"Snapshot name must contain only letters, digits, hyphens, and underscores; " +
                    $"got '{name}'.");

            if (!ShipIdResolver.TryResolve(shipIdArg, out long shipId, out string err))
                return TestOutput.Error(err);

            var entity = sapi.World.GetEntityById(shipId);
            if (entity == null)
                return TestOutput.Error(
                    $"No entity found with id {shipId}. " +
                    $"Use /ra ship list to find loaded ship ids.");

            if (!(entity is EntityChunkyShip ship))
                return TestOutput.Error($"Entity #{shipId} is not an EntityChunkyShip.");

            ShipSnapshot snap;
            try
            {
                // Capture and write are wrapped separately, so the error message tells which stage
                // threw. Either failure returns early, before anything is logged.
                snap = ShipSnapshot.Capture(sp, ship, name);
            }
            catch (Exception ex)
            {
                return TestOutput.Error($"Failed to capture snapshot: {ex.Message}");
            }

            try
            {
                snap.WriteToDisk(sapi);
            }
            catch (Exception ex)
            {
                return TestOutput.Error($"Failed to write snapshot: {ex.Message}");
            }

            var result = new StringBuilder();
            result.Append($"Snapshot '{name}' captured for ship #{shipId}");
            result.Append($" ({snap.SolidCells} solid cells, {snap.BlockEntities} BEs, {snap.WalkMassKg:F1} kg, ");
            // The surface hash uses null-conditionals, so a snapshot with no hull surface data
            // prints an empty placeholder. The content hash has no such guard, and Substring
            // throws if it is shorter than eight characters.
            result.Append($"surface-hash {snap.HullSurfaceSnapshot?.SurfaceContentHashSha256?.Substring(0, 8)}..., ");
            result.Append($"content-hash {snap.BlockCellContentHashSha256.Substring(0, 8)}...)");
            // The printed path is built the same way HandleDelete builds the path it removes: the
            // name plus ".json" under the snapshots directory.
            result.Append($" -> {Path.Combine(ShipSnapshot.GetSnapshotsDirectory(sapi), name + ".json")}");
            string report = result.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/snapshot", report);
            return TestOutput.Success(report);
        }

        // ---------- /ra ship snapshot-diff <name1> <name2> [--verbose] ----------

        public static TextCommandResult HandleDiff(TextCommandCallingArgs args)
        {
            var sp = args.Caller.Player as IServerPlayer;
            if (sp == null)
                return TestOutput.Error("This command must be run by an in-game player.");

            var sapi = sp.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return TestOutput.Error("Could not resolve server API.");

            if (!(args.ArgCount >= 2 && args[0] is string name1 && args[1] is string name2))
                return TestOutput.Error("Usage: /ra ship snapshot-diff <name1> <name2> [--verbose]");

            // The flag only counts in third position and must equal "--verbose" exactly, case
            // included.
            bool verbose = args.ArgCount > 2 && args[2] is string flag && flag == "--verbose";

            var snap1 = ShipSnapshot.LoadFromDisk(sapi, name1);
            if (snap1 == null)
                return TestOutput.Error($"Snapshot '{name1}' not found.");

            var snap2 = ShipSnapshot.LoadFromDisk(sapi, name2);
            if (snap2 == null)
                return TestOutput.Error($"Snapshot '{name2}' not found.");

            string diff = ShipSnapshotDiff.FormatDiff(snap1, snap2, verbose);
            // Two snapshots match when their block content hashes are equal and their surface
            // hashes are equal. If both lack a hull surface snapshot, both sides are null and
            // compare equal.
            bool matches = snap1.BlockCellContentHashSha256 == snap2.BlockCellContentHashSha256
                        && (snap1.HullSurfaceSnapshot?.SurfaceContentHashSha256 ?? null) ==
                           (snap2.HullSurfaceSnapshot?.SurfaceContentHashSha256 ?? null);

            CommandLogHelper.DumpToServerLog(sapi, "ship/snapshot-diff", diff);
            // A mismatch is returned as an error result, so the result status doubles as pass or
            // fail. The same diff text is logged in both cases.
            return matches ? TestOutput.Success(diff) : TestOutput.Error(diff);
        }

        // ---------- /ra ship snapshot-list ----------

        public static TextCommandResult HandleList(TextCommandCallingArgs args)
        {
            var sp = args.Caller.Player as IServerPlayer;
            if (sp == null)
                return TestOutput.Error("This command must be run by an in-game player.");

            var sapi = sp.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return TestOutput.Error("Could not resolve server API.");

            string dir = ShipSnapshot.GetSnapshotsDirectory(sapi);
            if (!Directory.Exists(dir))
                return TestOutput.Success("No snapshots found.");

            // This name order is not the final order; rows are re-sorted by capture time later.
            // LINQ OrderBy is stable, so snapshots with identical timestamps keep this file-name
            // order.
            var files = Directory.GetFiles(dir, "*.json")
                .OrderBy(f => f)
                .ToList();

            if (files.Count == 0)
                return TestOutput.Success("No snapshots found.");

            var rows = new List<(string name, ShipSnapshot snap, long sizeKb)>();
            foreach (var file in files)
            {
                try
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    // Loading goes back through LoadFromDisk by name rather than by path. A null
                    // result or any exception silently drops that file from the table.
                    var snap = ShipSnapshot.LoadFromDisk(sapi, name);
                    if (snap != null)
                    {
                        // Integer division floors the size: 1500 bytes shows as 1, and anything
                        // under 1024 bytes shows as 0.
                        long sizeKb = new FileInfo(file).Length / 1024;
                        rows.Add((name, snap, sizeKb));
                    }
                }
                catch
                {
                    // Skip corrupt snapshots.
                }
            }

            // Sort by captured_at.
            rows = rows.OrderBy(x => x.snap.CapturedAtUtc).ToList();

            var sb = new StringBuilder();
            sb.AppendLine("Snapshots:");
            sb.AppendLine("name | ship_id | captured_at | solid_cells | size_kb");
            sb.AppendLine("-----|---------|-------------|-------------|--------");
            foreach (var (name, snap, sizeKb) in rows)
            {
                // Keeps the first 19 characters, which for an ISO 8601 round-trip timestamp is the
                // date and time to the whole second. This runs outside the per-file try, so a
                // shorter value would throw here.
                string capturedAt = snap.CapturedAtUtc.Substring(0, 19); // ISO to seconds
                sb.AppendLine($"{name} | {snap.ShipId} | {capturedAt} | {snap.SolidCells} | {sizeKb}");
            }

            string output = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/snapshot-list", output);
            return TestOutput.Success(output);
        }

        // ---------- /ra ship snapshot-delete <name> ----------

        public static TextCommandResult HandleDelete(TextCommandCallingArgs args)
        {
            var sp = args.Caller.Player as IServerPlayer;
            if (sp == null)
                return TestOutput.Error("This command must be run by an in-game player.");

            var sapi = sp.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return TestOutput.Error("Could not resolve server API.");

            if (!(args.ArgCount >= 1 && args[0] is string name))
                return TestOutput.Error("Usage: /ra ship snapshot-delete <name>");

            // Delete applies the same name pattern before building the path, so only a plain file
            // name inside the snapshots directory can be targeted.
            if (!NameValidator.IsMatch(name))
                return TestOutput.Error(
                    $"Snapshot name must contain only letters, digits, hyphens, and underscores; " +
                    $"got '{name}'.");

            string path = Path.Combine(ShipSnapshot.GetSnapshotsDirectory(sapi), name + ".json");
            // A missing file is reported as "not found". Failures from File.Delete itself come
            // back as an error result and are not logged; only a successful delete reaches the
            // server log.
            if (!File.Exists(path))
                return TestOutput.Error($"Snapshot '{name}' not found.");

            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                return TestOutput.Error($"Failed to delete snapshot: {ex.Message}");
            }

            string result = $"Snapshot '{name}' deleted.";
            CommandLogHelper.DumpToServerLog(sapi, "ship/snapshot-delete", result);
            return TestOutput.Success(result);
        }
    }
}
