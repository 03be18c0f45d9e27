using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Common.Database;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Operator-facing sweep that surfaces and eliminates leaked ship sub-dimension
    /// regions — on-disk chunks for sub-dim ids that no live ship and no
    /// <see cref="ShipPositionIndex"/> entry claims.
    ///
    /// Sister command to <see cref="ShipPurgeGhostsCommand"/>: that one sweeps
    /// index entries pointing at gone entities; this one sweeps on-disk sub-dim
    /// regions with no claimant.
    ///
    /// In-use set:
    ///   1. Live ships — every loaded <see cref="EntityChunkyShip"/>'s
    ///      <c>WatchedAttributes["dim"]</c> contributes its id.
    ///   2. <see cref="ShipPositionIndex"/> — every record's <c>SubDimensionId</c>
    ///      contributes (excluding 0 = overworld-anchored ships).
    /// Every other id in <c>[1_000_000, next minted id)</c> is probed on disk: the
    /// 3x2x3 chunk cluster around (<c>256 + (id % 4096) * 512</c>, 256,
    /// <c>256 + (id / 4096) * 512</c>) in the mini-dimension layer is read via
    /// <c>GameDatabase.GetChunk(x, y, z, dim)</c>. A non-null, non-empty byte[]
    /// return = "orphan."
    ///
    /// Reflection details: <c>ServerMain</c> keeps a private <c>chunkThread</c> field,
    /// and <c>ChunkServerThread</c> keeps a private <c>gameDatabase</c> field. We reach
    /// them via <c>Type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)</c>
    /// and look up the public <c>GetChunk(int, int, int, int)</c> and
    /// <c>DeleteChunks(IEnumerable&lt;ChunkPos&gt;)</c> methods. If any lookup goes null
    /// in a future VS build, the command bails with a short error rather than crashing.
    ///
    /// Apply mode deletes the orphan chunks and calls
    /// <see cref="SubDimensionIdAllocator.Free"/> on every swept id, so the in-memory
    /// cap rebalances without requiring a server restart.
    ///
    /// Usage:
    ///   /ra ship purge-orphan-subdims                  dry-run, list orphans
    ///   /ra ship purge-orphan-subdims apply            apply discards + free()
    /// </summary>
    public static class ShipPurgeOrphanSubdimsCommand
    {
        // Reflection-handles materialised once at type init. If a future VS build moves
        // them, the field / method will go null and HandlePurgeOrphanSubdims returns a
        // short error. ChunkServerThread and GameDatabase are looked up by runtime
        // strings only.
        private static readonly FieldInfo? ChunkThreadField;
        private static readonly FieldInfo? GameDatabaseField;
        private static readonly MethodInfo? GetChunkMethod;     // GameDatabase.GetChunk(int,int,int,int)
        private static readonly MethodInfo? DeleteChunksMethod; // GameDatabase.DeleteChunks(IEnumerable<ChunkPos>)

        private static readonly bool _disabled;

        private const int XZ_RADIUS = 1;
        private const int Y_RANGE = 2;

        static ShipPurgeOrphanSubdimsCommand()
        {
            var sm = typeof(ServerMain);
            var asm = sm.Assembly;
            var csThreadType = asm.GetType("Vintagestory.Server.ChunkServerThread");
            var gdType = asm.GetType("Vintagestory.Common.GameDatabase");

            ChunkThreadField = sm.GetField("chunkThread",
                BindingFlags.NonPublic | BindingFlags.Instance);
            GameDatabaseField = csThreadType?.GetField("gameDatabase",
                BindingFlags.NonPublic | BindingFlags.Instance);

            GetChunkMethod = gdType?.GetMethod(
                "GetChunk",
                BindingFlags.Public | BindingFlags.Instance,
                binder: null,
                types: new[] { typeof(int), typeof(int), typeof(int), typeof(int) },
                modifiers: null);
            DeleteChunksMethod = gdType?.GetMethod(
                "DeleteChunks",
                BindingFlags.Public | BindingFlags.Instance,
                binder: null,
                types: new[] { typeof(IEnumerable<ChunkPos>) },
                modifiers: null);

            // All four handles are required, because a dry-run still needs the chunk thread, the
            // database and GetChunk, while apply also needs DeleteChunks.
            _disabled = ChunkThreadField is null
                     || GameDatabaseField is null
                     || GetChunkMethod is null
                     || DeleteChunksMethod is null;
        }

        /// <summary>`/ra ship purge-orphan-subdims [apply]` — see class docs.</summary>
        public static TextCommandResult HandlePurgeOrphanSubdims(TextCommandCallingArgs args)
        {
            var caller = args.Caller.Player as IServerPlayer;
            if (caller is null) return TestOutput.Error("This command must be run by an in-game player.");
            var sapi = caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null) return TestOutput.Error("Could not resolve server API from caller.");

            if (_disabled)
                return TestOutput.Error(
                    "purge-orphan-subdims is disabled -- one of the required engine reflection lookups failed at type init (ServerMain.chunkThread / ChunkServerThread.gameDatabase / GameDatabase.GetChunk(4) / GameDatabase.DeleteChunks). Likely a VS version bump; see docs/VERSION_SURFACE.md.");

            bool apply = false;
            if (args.ArgCount > 0)
            {
                // A non-string first argument is ignored and the command runs as a dry-run.
                string? mode = args[0] as string;
                if (mode is not null)
                {
                    if (mode == "apply") apply = true;
                    else
                        return TestOutput.Error(
                            $"Unrecognized mode '{mode}'. Usage: /ra ship purge-orphan-subdims [apply]. " +
                            "No arg = dry-run; 'apply' = delete + free.");
                }
            }

            var serverWorld = sapi.World as ServerMain;
            if (serverWorld is null)
                return TestOutput.Error("World is not ServerMain -- unexpected.");

            // The null-forgiving operators are justified because _disabled was checked above, and
            // it is true whenever any handle is null.
            var chunkThread = ChunkThreadField!.GetValue(serverWorld);
            if (chunkThread is null)
                return TestOutput.Error("ServerMain.chunkThread is null -- aborting.");
            var gameDatabase = GameDatabaseField!.GetValue(chunkThread);
            if (gameDatabase is null)
                return TestOutput.Error("ChunkServerThread.gameDatabase is null -- aborting.");

            // --- 1. Build the in-use set ---
            // All sub-dim ids the currently-loaded world considers in play.
            var inUse = new HashSet<int>();

            foreach (var rec in ShipPositionIndex.All())
            {
                // Ids of 0 or below mark overworld-anchored ships and are never placed in the
                // in-use set.
                if (rec.SubDimensionId > 0) inUse.Add(rec.SubDimensionId);
            }
            foreach (var entity in sapi.World.LoadedEntities.Values)
            {
                if (entity is not EntityChunkyShip cs) continue;
                // A ship whose "dim" attribute is missing reads as 0 and protects no sub-dim id.
                int d = cs.WatchedAttributes.GetInt("dim", 0);
                if (d > 0) inUse.Add(d);
            }

            // --- Read minted-id range ---
            // A never-minted world reports an empty range.
            int next = sapi.WorldManager.SaveGame.GetData<int>(
                SubDimensionIdAllocator.NextKey,
                SubDimensionIdAllocator.FirstId);
            // Clamping to the floor makes a missing or corrupt counter give an empty range instead
            // of a negative loop.
            if (next < SubDimensionIdAllocator.FirstId)
                next = SubDimensionIdAllocator.FirstId;

            // --- 2-3. Probe each candidate id that's NOT in inUse ---
            // For each id in [1_000_000, next), if id is in inUse → keep (read-only path).
            // Otherwise probe its chunk cluster. Non-empty hit = phantom orphan.
            var orphans = new List<(int subDimId, List<ChunkPos> chunks)>();
            int probedPhantoms = 0;
            int skippedInUse = 0;
            // The probe cost grows with the number of ids ever minted; each id not in use costs 3
            // x 2 x 3 = 18 GetChunk reads.
            for (int id = SubDimensionIdAllocator.FirstId; id < next; id++)
            {
                if (inUse.Contains(id)) { skippedInUse++; continue; }
                probedPhantoms++;
                var hits = ProbeSubDimWindow(gameDatabase, id);
                // Ids with no chunks on disk are not added, so apply never frees them through the
                // allocator.
                if (hits.Count > 0) orphans.Add((id, hits));
            }

            // --- 4. Apply ---
            int deletedChunks = 0;
            int freedIds = 0;
            if (apply && orphans.Count > 0)
            {
                var all = new List<ChunkPos>();
                foreach (var (_, chunks) in orphans) all.AddRange(chunks);

                // All orphan chunks go to the database in a single DeleteChunks call; the reported
                // count is the list size, not a count the database returned.
                DeleteChunksMethod!.Invoke(gameDatabase, new object[] { all });
                deletedChunks = all.Count;

                // Release every swept id so the in-memory cap rebalances.
                var allocator = ShipLaunchCommand.GetOrCreateAllocator(sapi);
                // Ids are freed only after the delete call returns; if Invoke throws, none of them
                // are released.
                foreach (var (subDimId, _) in orphans)
                {
                    allocator.Free(subDimId);
                    freedIds++;
                }
            }

            var sb = new StringBuilder();
            sb.Append(apply ? "[APPLY] " : "[DRY-RUN] ");
            sb.Append("purge-orphan-subdims scanned ");
            // With next = 1,000,050 the report says 50 ids were scanned, in [1000000, 1000050).
            sb.Append(next - SubDimensionIdAllocator.FirstId);
            sb.Append(" sub-dim id(s) in [");
            sb.Append(SubDimensionIdAllocator.FirstId);
            sb.Append(", ");
            sb.Append(next);
            sb.AppendLine($"). Referenced (preserved): {skippedInUse}. "
                        + $"Probed (candidate orphans): {probedPhantoms}. "
                        + $"Found on-disk orphans: {orphans.Count}.");

            if (orphans.Count > 0)
            {
                sb.AppendLine("Orphan sub-dim ids and their chunk counts:");
                foreach (var (subDimId, chunks) in orphans)
                {
                    sb.Append("  subDim=");
                    sb.Append(subDimId);
                    sb.Append("  chunks=");
                    sb.AppendLine(chunks.Count.ToString());
                }
            }
            else
            {
                sb.AppendLine("No orphans found -- index and disk are in sync.");
            }

            if (apply)
            {
                sb.AppendLine($"Deleted {deletedChunks} chunk(s); freed {freedIds} sub-dim id(s) in the allocator.");
            }
            else if (orphans.Count > 0)
            {
                sb.AppendLine("Dry-run: nothing deleted. Re-run with '/ra ship purge-orphan-subdims apply' "
                            + "to commit.");
            }

            string report = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/purge-orphan-subdims", report);
            return TestOutput.Success(report);
        }

        /// <summary>
        /// Chunk-cluster probe at the given id's offset in the mini-dimension layer.
        /// Returns the chunk coords that hit, not a bool — the caller passes exactly
        /// those to DeleteChunks.
        /// </summary>
        private static List<ChunkPos> ProbeSubDimWindow(object gameDatabase, int subDimId)
        {
            // Ids are laid out in rows of 4096 with 512 units between them; for example, id
            // 1,000,000 gives X = 256 + 576 * 512 = 295,168 and Z = 256 + 244 * 512 = 125,184.
            int centerX = 256 + (subDimId % 4096) * 512;
            int centerZ = 256 + (subDimId / 4096) * 512;

            var hits = new List<ChunkPos>();
            for (int dx = -XZ_RADIUS; dx <= XZ_RADIUS; dx++)
            {
                for (int dy = 0; dy < Y_RANGE; dy++)
                {
                    for (int dz = -XZ_RADIUS; dz <= XZ_RADIUS; dz++)
                    {
                        int cx = centerX + dx;
                        // Only the two layers at 256 and 257 are probed, so chunks outside this 3
                        // x 2 x 3 cluster are neither detected nor deleted.
                        int cy = 256 + dy;
                        int cz = centerZ + dz;
                        // GameDatabase.GetChunk(int posX, int posY, int posZ, int dim).
                        // Returns byte[] or null.
                        var res = GetChunkMethod!.Invoke(gameDatabase,
                            new object[] { cx, cy, cz, 1 });
                        // A zero-length array is treated as absent, and only chunks with content
                        // are reported and deleted.
                        if (res is byte[] bytes && bytes.Length > 0)
                        {
                            // The ChunkPos built here uses the same coordinates and dimension 1 as
                            // the probe, so DeleteChunks targets exactly the chunks that were
                            // read.
                            hits.Add(new ChunkPos(cx, cy, cz, 1));
                        }
                    }
                }
            }
            return hits;
        }
    }
}
