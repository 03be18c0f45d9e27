using System;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// /ra ship force-load-chunks &lt;shipid&gt;
    ///
    /// Diagnostic. Probes whether explicitly calling
    /// <c>sapi.WorldManager.LoadChunkColumnForDimension</c> for the 3x3
    /// region around a ship's sub-dim loads those chunks into server memory.
    /// If the columns show up as loaded after the engine ticks them
    /// (typically a few frames), the chunks were ALREADY on disk -- and
    /// plumbing this into OnEntityLoaded / OnSaveGameLoaded becomes the fix
    /// for the rest-of-ship-missing-after-reload bug.
    ///
    /// If the columns stay absent, the chunks are genuinely missing on disk.
    ///
    /// Use immediately after a save + world reload + ship reload, BEFORE
    /// anything else has a chance to touch the chunks. Then run
    /// /ra ship debug-chunks &lt;id&gt; a few seconds later to see what
    /// changed.
    /// </summary>
    public static class ShipForceLoadChunksCommand
    {
        private const int XZ_RADIUS = 1;  // 3x3 column area, ±1 chunk

        /// <summary>
        /// The summary reports only how many calls were issued, not whether the chunks loaded,
        /// because loading completes on later ticks.
        /// </summary>
        public static TextCommandResult HandleForceLoad(TextCommandCallingArgs args)
        {
            if (!ShipCommandCaller.TryResolve(args,
                    out ICoreServerAPI sapi,
                    out IServerPlayer _))
                return TestOutput.Error(
                    "Could not resolve server API for this caller " +
                    "(player entity not ready, or console support not initialized).");

            // Both a missing argument and a non-string argument lead to the usage text.
            if (args.ArgCount < 1 || !(args[0] is string idArg))
                return TestOutput.Error(
                    "Usage: /ra ship force-load-chunks <shipid>. " +
                    "Use /ra ship list to find loaded ship ids. " +
                    "Then run /ra ship debug-chunks <id> 2-3 seconds later to " +
                    "verify whether chunks appeared in server.loadedChunks.");

            if (!ShipIdResolver.TryResolve(idArg, out long entityId, out string parseErr))
                return TestOutput.Error(parseErr);

            Entity ent = sapi.World.GetEntityById(entityId);
            if (!(ent is EntityChunkyShip ship))
                return TestOutput.Error(
                    ent == null
                        ? $"No entity found with id {entityId}."
                        : $"Entity #{entityId} is not an EntityChunkyShip.");

            IMiniDimension dim = ship.Dimension;
            if (dim == null)
                return TestOutput.Error(
                    $"Ship #{entityId} has no associated mini-dimension.");

            // Decode subDimId -> (chunkSubX, chunkSubZ) slab coords, then
            // compute the absolute chunk-column coords for the 3x3 region.
            int subDimId = dim.subDimensionId;
            // Decodes the sub-dimension id as a 4096-wide grid with X as the low part. For
            // example, id 8195 gives subX 3 and subZ 2.
            int subX = subDimId % 4096;
            int subZ = subDimId / 4096;
            const int MAP_CHUNK_SUBDIVIDE = 512;
            const int MAP_CHUNK_ORIGIN    = 256;
            // Each slab cell is 512 chunks apart, offset by 256. Continuing the example, subX 3
            // gives chunk X 256 + 3*512 = 1792, so the loop covers columns 1791 to 1793.
            int originAbsX = MAP_CHUNK_ORIGIN + subX * MAP_CHUNK_SUBDIVIDE;
            int originAbsZ = MAP_CHUNK_ORIGIN + subZ * MAP_CHUNK_SUBDIVIDE;

            int callsIssued = 0;
            for (int dx = -XZ_RADIUS; dx <= XZ_RADIUS; dx++)
            {
                for (int dz = -XZ_RADIUS; dz <= XZ_RADIUS; dz++)
                {
                    int cx = originAbsX + dx;
                    int cz = originAbsZ + dz;
                    // A failure on one column is logged and skipped, so the remaining columns are
                    // still requested; callsIssued counts only the calls that did not throw.
                    try
                    {
                        // Dimension 1 is the mini-dimension slab.
                        sapi.WorldManager.LoadChunkColumnForDimension(
                            cx, cz, 1);
                        callsIssued++;
                    }
                    catch (Exception ex)
                    {
                        sapi.Logger.Warning(
                            "[Shipwright] LoadChunkColumnForDimension({0},{1},1) failed: {2}: {3}",
                            cx, cz, ex.GetType().Name, ex.Message);
                    }
                }
            }

            string summary =
                $"Force-load issued for ship #{ship.EntityId} (sub-dim {subDimId}):" + "\n"
              + $"  Chunk-X range: [{originAbsX - XZ_RADIUS}, {originAbsX + XZ_RADIUS}]" + "\n"
              + $"  Chunk-Z range: [{originAbsZ - XZ_RADIUS}, {originAbsZ + XZ_RADIUS}]" + "\n"
              + "  Dimension:     1 (mini-dim slab)" + "\n"
              + $"  Calls issued:  {callsIssued}" + "\n\n"
              + $"The engine will fulfill the load over the next few ticks. " +
                $"Wait 2-3 seconds, then run /ra ship debug-chunks " +
                $"{ship.EntityId} to verify whether the chunks appeared in " +
                $"server.loadedChunks. If yes, the chunks are on disk and we " +
                $"can plumb this into OnEntityLoaded / OnSaveGameLoaded. If " +
                $"no, the chunks are genuinely missing.";

            CommandLogHelper.DumpToServerLog(
                sapi, "ship/force-load-chunks", summary);
            return TestOutput.Success(summary);
        }
    }
}
