/*
 * Prints a chunk-level diagnostic for one loaded ship's mini-dimension by comparing two engine
 * dictionaries read through reflection. Two private fields are resolved once into static FieldInfo
 * values, and a status line built from them appears in every report. The handler checks the caller
 * and ship, derives a chunk-index origin from the sub-dimension id, and probes an 18-chunk grid
 * around that origin. Each packed index is checked against the server's loaded-chunk dictionary
 * and against the dimension's own dictionary. The hit counts then select one of four diagnosis
 * messages, and the report is logged before it is returned.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Level-3 diagnostic: <c>/ra ship debug-chunks &lt;shipid&gt;</c>.
    ///
    /// <para>Prints, for a given loaded ship:</para>
    /// <list type="bullet">
    ///   <item>Ship world position</item>
    ///   <item>Mini-dim sub-dim id and the formulaic chunk-index origin</item>
    ///   <item>MapSizeX / MapSizeZ (so you can see if the indexes fall outside the
    ///         loaded world bounds -- a strong Level-3 diagnosis lever)</item>
    ///   <item>Probe of the 18 chunks around the ship origin (±1 in X/Z, +0..1 in Y):
    ///         whether each is loaded in the main server's chunk dictionary, and
    ///         whether the mini-dim wrapper's local dict already has it</item>
    /// </list>
    ///
    /// <para>Distinguishes the failure modes the next-level fix depends on:</para>
    /// <list type="bullet">
    ///   <item>Chunks present in main + absent in wrapper = population miss
    ///         (adopt-existing pass needed).</item>
    ///   <item>Chunks absent in main = the mini-dim's chunks aren't being loaded
    ///         at all (need explicit <c>LoadChunkColumnPriority</c>).</item>
    ///   <item>Reflection status reports MISSING = the engine field was renamed.</item>
    /// </list>
    /// </summary>
    public static class ShipDebugChunksCommand
    {
        /// <summary>
        /// Resolved once at type initialization. It is null when ServerMain has no private instance
        /// field by that name, and in that case the server dictionary is never read.
        /// </summary>
        private static readonly FieldInfo LoadedChunksField =
            typeof(ServerMain).GetField(
                "loadedChunks", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Resolved the same way on the movable block accessor type. ResolutionStatus is declared
        /// after both fields so that, with static initializers running in textual order, it sees
        /// their resolved values.
        /// </summary>
        private static readonly FieldInfo WrapperChunksField =
            typeof(Vintagestory.Common.BlockAccessorMovable).GetField(
                "chunks", BindingFlags.NonPublic | BindingFlags.Instance);

        // Computed once so the diagnostic output always shows whether
        // the field names resolved.
        private static readonly string ResolutionStatus =
            "ServerMain.loadedChunks=" +
            (LoadedChunksField != null ? "OK" : "MISSING") +
            "; BlockAccessorMovable.chunks=" +
            (WrapperChunksField != null ? "OK" : "MISSING");

        private const int XZ_RADIUS = 1;
        private const int Y_RADIUS = 1;

        public static TextCommandResult HandleDebugChunks(TextCommandCallingArgs args)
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

            if (args.ArgCount < 1 || !(args[0] is string shipIdToken))
            {
                return TestOutput.Error(
                    "Usage: /ra ship debug-chunks <shipid>. " +
                    "Use /ra ship list to find loaded ship ids.");
            }

            long shipId;
            string shipError;
            if (!ShipIdResolver.TryResolve(shipIdToken, out shipId, out shipError))
            {
                return TestOutput.Error(shipError);
            }

            Vintagestory.API.Common.Entities.Entity entity = sapi.World.GetEntityById(shipId);
            // The pattern binds ship only for an EntityChunkyShip. A null entity also fails the
            // test, and the ternary gives the two cases different messages.
            if (!(entity is EntityChunkyShip ship))
            {
                return TestOutput.Error(
                    entity == null
                        ? $"No entity found with id {shipId}."
                        : $"Entity #{shipId} is not an EntityChunkyShip.");
            }

            IMiniDimension dim = ship.Dimension;
            if (dim == null)
            {
                return TestOutput.Error($"Ship #{shipId} has no associated mini-dimension.");
            }

            // The sub-dimension id is split on a 4096-wide grid: the remainder is the X slot and
            // the quotient is the Z slot. For id 4097, subX = 1 and subZ = 1.
            int subDimId = dim.subDimensionId;
            int subX = subDimId % 4096;
            int subZ = subDimId / 4096;

            const int SlotSpanChunks = 512;
            const int MinusOnePlusShipChunkIndexFormula = 256;
            // Each slot spans 512 chunks, offset by 256, so id 4097 gives cx = cz = 256 + 512 =
            // 768. The cy origin is the same fixed value for every ship.
            int cxOrigin = MinusOnePlusShipChunkIndexFormula + subX * SlotSpanChunks;
            int cyOrigin = 1280;
            int czOrigin = MinusOnePlusShipChunkIndexFormula + subZ * SlotSpanChunks;

            // Both multipliers are 2^21, and declaring them long pushes the index arithmetic below
            // into 64 bits.
            long mulX = 2097152L;
            long mulZ = 2097152L;

            // Reflect into the main server's loaded-chunks dictionary.
            IDictionary serverDict = null;
            // If the reflected read throws, or returns something that is not an IDictionary,
            // serverDict stays null. The report then prints "<unreadable>" and every probe counts
            // as absent in the server store.
            if (LoadedChunksField != null)
            {
                try
                {
                    serverDict = LoadedChunksField.GetValue(sapi.World) as IDictionary;
                }
                catch { /* leave null, we'll print "?" */ }
            }

            IDictionary wrapperDict = null;
            if (WrapperChunksField != null)
            {
                try
                {
                    // GetValue throws when dim is not an instance of the accessor type; the catch
                    // turns that case into a null dictionary.
                    wrapperDict = WrapperChunksField.GetValue(dim) as IDictionary;
                }
                catch { /* leave null, we'll print "?" */ }
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Shipwright debug-chunks: ship #{ship.EntityId}");
            sb.AppendLine($"  Reflection: {ResolutionStatus}");
            sb.AppendLine($"  Ship pos:           ({ship.Pos.X:F2}, {ship.Pos.Y:F2}, {ship.Pos.Z:F2})");
            sb.AppendLine($"  Sub-dim id:         {subDimId} (subX={subX}, subZ={subZ})");
            sb.AppendLine($"  Chunk-index origin: cx={cxOrigin}, cy={cyOrigin}, cz={czOrigin}");
            sb.AppendLine($"  Map dims:           MapSizeX={sapi.WorldManager.MapSizeX} MapSizeZ={sapi.WorldManager.MapSizeZ}");
            sb.AppendLine($"  Index multipliers:  mulX={mulX} mulZ={mulZ} (engine constant 2^21)");
            sb.AppendLine($"  Wrapper chunks dict total entries: {(wrapperDict != null ? wrapperDict.Count.ToString() : "<unreadable>")}");
            sb.AppendLine($"  Server.loadedChunks total entries: {(serverDict != null ? serverDict.Count.ToString() : "<unreadable>")}");
            sb.AppendLine();
            sb.AppendLine("Probe grid (cx_offset, cy_offset, cz_offset):");
            sb.AppendLine("  off      cindex                in_loaded?  in_wrapper?");

            int loadedInMain = 0;
            int loadedInWrapper = 0;

            // Three X offsets, two Y offsets (0 and 1) and three Z offsets give 3 x 2 x 3 = 18
            // probes.
            for (int dX = -1; dX <= 1; dX++)
            {
                for (int dY = 0; dY <= 1; dY++)
                {
                    for (int dZ = -1; dZ <= 1; dZ++)
                    {
                        int cx = cxOrigin + dX;
                        int cy = cyOrigin + dY;
                        int cz = czOrigin + dZ;

                        // Packs the coordinates as cx + cz*2^21 + cy*2^42. Indices stay distinct
                        // as long as cx and cz stay below 2^21, and the key is passed to Contains
                        // as a boxed long.
                        long chunkIndexLong = (cy * mulZ + cz) * mulX + cx;

                        // A null dictionary counts as a miss, so an unreadable store pushes the
                        // diagnosis into one of the zero-hit branches.
                        bool inMain = serverDict != null && serverDict.Contains(chunkIndexLong);
                        bool inWrapper = wrapperDict != null && wrapperDict.Contains(chunkIndexLong);
                        if (inMain) loadedInMain++;
                        if (inWrapper) loadedInWrapper++;

                        sb.AppendLine(
                            $"  ({dX,2},{dY,2},{dZ,2}) {chunkIndexLong,20}  " +
                            $"{(inMain ? "yes" : "no"),-10}  {(inWrapper ? "yes" : "no")}");
                    }
                }
            }

            sb.AppendLine();
            sb.AppendLine($"Probe summary: {loadedInMain} chunk(s) in server.loadedChunks; " +
                $"{loadedInWrapper} chunk(s) in wrapper.chunks.");

            // The four branches cover every combination of zero and nonzero hits across the two
            // stores.
            if (loadedInMain > 0 && loadedInWrapper == 0)
            {
                sb.AppendLine();
                sb.AppendLine("DIAGNOSIS: chunks are loaded server-side but the wrapper's local");
                sb.AppendLine("dict is empty. Fix: OnEntityLoaded scan-and-adopt pass.");
            }
            else if (loadedInMain == 0 && loadedInWrapper == 0)
            {
                sb.AppendLine();
                sb.AppendLine("DIAGNOSIS: no chunks at the probed locations in EITHER store.");
                sb.AppendLine("Either the chunks aren't on disk, or the engine hasn't loaded them yet.");
                sb.AppendLine("Fix may need: WorldManager.LoadChunkColumnPriority + retry-on-callback.");
            }
            else if (loadedInMain > 0 && loadedInWrapper > 0)
            {
                sb.AppendLine();
                sb.AppendLine("DIAGNOSIS: chunks present in both stores. If the ship still reports");
                sb.AppendLine("zero voxels, the bug is in the chunk-content side (not population).");
            }
            else
            {
                sb.AppendLine();
                sb.AppendLine("DIAGNOSIS: wrapper has chunks but server.loadedChunks doesn't?");
                sb.AppendLine("Unexpected -- worth re-running and reporting back.");
            }

            // The report is written to the server log under the command's tag before it is
            // returned.
            string output = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/debug-chunks", output);
            return TestOutput.Success(output);
        }
    }
}
