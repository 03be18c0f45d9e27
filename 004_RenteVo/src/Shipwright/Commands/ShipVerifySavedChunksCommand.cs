using RenteVo.Commands;

using RenteVo.Shipwright.Util;

using System;

using System.Reflection;

using System.Text;

using Vintagestory.API.Common;

using Vintagestory.API.Common.Entities;

using Vintagestory.API.MathTools;

using Vintagestory.API.Server;

using Vintagestory.Server;



namespace RenteVo.Shipwright.Commands;
/// <summary>
/// <c>/ra ship verify-saved-chunks &lt;shipid&gt;</c> -- read-only diagnostic
/// that probes the savegame for the ship's mini-dim chunks around its origin via
/// <c>GameDatabase.GetChunk</c>. Reports present / empty / null-or-missing
/// per coord.
///
/// <para>Outcome interpretation:</para>
/// <list type="bullet">
/// <item>If chunks ARE present on disk: the dirty-marker path landed real
/// chunks. The bug is on the LOAD side -- world load doesn't read the chunks
/// back. Fix is to wire up a load-side path that pulls these chunk bytes and
/// reconstructs them into the wrapper's local chunks dict (and, ideally, into
/// <c>server.loadedChunks</c> too via reflection).</item>
/// <item>If chunks are NOT present on disk despite the dirty-marker logging
/// "Marked N mini-dim chunk(s) dirty for save": the engine's
/// <c>SaveAllDirtyLoadedChunks</c> is skipping our chunks for some reason we
/// haven't identified. Fix path is check why -- chunk-y filter, dim-1
/// special-case, or chunksCopy not actually carrying them.</item>
/// </list>
/// </summary>
public static class ShipVerifySavedChunksCommand
{
    /// <summary>
    /// Resolved once in the static constructor; any of these may be null if the engine's internal
    /// member names differ.
    /// </summary>
    private static readonly FieldInfo? ChunkThreadField;
    private static readonly FieldInfo? GameDatabaseField;
    private static readonly MethodInfo? GetChunkMethod;
    private static readonly string ResolutionStatus;

    private const int XZ_RADIUS = 1;
    private const int Y_RANGE = 2;

    static ShipVerifySavedChunksCommand()
    {
        Type mainType = typeof(ServerMain);

        Type? chunkThreadType = mainType.Assembly.GetType("Vintagestory.Server.ChunkServerThread");
        Type? gameDbType = mainType.Assembly.GetType("Vintagestory.Common.GameDatabase");

        ChunkThreadField = mainType.GetField(
            "chunkThread",
            BindingFlags.NonPublic | BindingFlags.Instance);

        GameDatabaseField = chunkThreadType?.GetField(
            "gameDatabase",
            BindingFlags.NonPublic | BindingFlags.Instance);

        // public byte[] GetChunk(int x, int y, int z, int dimensionId)
        GetChunkMethod = gameDbType?.GetMethod(
            "GetChunk",
            BindingFlags.Public | BindingFlags.Instance,
            null,
            new Type[] { typeof(int), typeof(int), typeof(int), typeof(int) },
            null);

        // Kept as text so both the reflection-failure error and every report show which of the
        // three lookups failed.
        ResolutionStatus =
            "ServerMain.chunkThread=" + (ChunkThreadField != null ? "OK" : "MISSING") +
            "; ChunkServerThread.gameDatabase=" + (GameDatabaseField != null ? "OK" : "MISSING") +
            "; GameDatabase.GetChunk(int,int,int,int)=" + (GetChunkMethod != null ? "OK" : "MISSING");
    }

    public static TextCommandResult HandleVerify(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player)
        {
            return TestOutput.Error("This command must be run by an in-game player.");
        }

        var sapi = (player.Entity?.Api as ICoreServerAPI);

        if (sapi == null)
        {
            return TestOutput.Error("Could not resolve server API.");
        }

        string? idText = args.ArgCount >= 1 ? args[0] as string : null;

        if (idText == null)
        {
            return TestOutput.Error(
                "Usage: /ra ship verify-saved-chunks <shipid>. Use /ra ship list to find loaded ship ids.");
        }

        if (!ShipIdResolver.TryResolve(idText, out long entityId, out string resolveError))
        {
            return TestOutput.Error(resolveError);
        }

        Entity? entity = sapi.World.GetEntityById(entityId);

        if (entity is not EntityChunkyShip ship)
        {
            return TestOutput.Error(entity == null
                ? $"No entity found with id {entityId}."
                : $"Entity #{entityId} is not an EntityChunkyShip.");
        }

        IMiniDimension dim = ship.Dimension;

        if (dim == null)
        {
            return TestOutput.Error($"Ship #{entityId} has no associated mini-dimension.");
        }

        // Bails out before touching the world if type init could not bind all three members.
        if (ChunkThreadField == null || GameDatabaseField == null || GetChunkMethod == null)
        {
            return TestOutput.Error(
                "Reflection failed at type init: " + ResolutionStatus +
                ". Cannot read chunks from disk.");
        }

        // Resolve at runtime.
        object? chunkThreadObj, gameDb;
        try
        {
            // The field is read from sapi.World, which must be the ServerMain instance for this
            // instance field to apply.
            chunkThreadObj = ChunkThreadField.GetValue(sapi.World);
            if (chunkThreadObj == null)
            {
                return TestOutput.Error("ServerMain.chunkThread is null. Cannot proceed.");
            }
            gameDb = GameDatabaseField.GetValue(chunkThreadObj);
            if (gameDb == null)
            {
                return TestOutput.Error("ChunkServerThread.gameDatabase is null. Cannot proceed.");
            }
        }
        catch (Exception ex)
        {
            return TestOutput.Error("Reflection failed: " + ex.GetType().Name + ": " + ex.Message);
        }

        // Compute the mini-dim's world-chunk origin.
        int subId = dim.subDimensionId;
        // Sub-dimension ids are packed 4096 per row: for example id 4097 gives subX=1, subZ=1.
        int subX = subId % 4096;
        int subZ = subId / 4096;
        // Each sub-dimension has a 512-chunk slot, and the origin is placed 256 chunks into it;
        // for example subX=1 gives chunk X 768.
        int originChunkPosX = 256 + subX * 512;
        int originChunkPosZ = 256 + subZ * 512;
        int originChunkPosY = 256;

        // Probe each of the 18 chunks around the origin via
        // gameDatabase.GetChunk(x, y, z, dimId=1).
        // dim argument is forwarded straight through to GetChunk which
        // delegates to ChunkSaveOctree.Read(cx, cy, cz, dim).
        var probeSb = new StringBuilder();
        probeSb.AppendLine($"Shipwright verify-saved-chunks: ship #{ship.EntityId}");
        probeSb.AppendLine($"  Reflection: {ResolutionStatus}");
        probeSb.AppendLine($"  Sub-dim id: {subId} (subX={subX}, subZ={subZ})");
        probeSb.AppendLine($"  ChunkPos origin: X={originChunkPosX}, Y={originChunkPosY}, Z={originChunkPosZ}, dim=1");
        probeSb.AppendLine();
        probeSb.AppendLine("Disk probe (calls gameDatabase.GetChunk(x, y, z, 1)):");
        probeSb.AppendLine("  off          ChunkPos                bytes  status");

        int presentCount = 0;
        // Probes 3 x 2 x 3 = 18 chunks: X and Z span -1..1 around the origin, and Y covers the
        // origin and the chunk above it.
        for (int dX = -XZ_RADIUS; dX <= XZ_RADIUS; dX++)
        {
            for (int dY = 0; dY < Y_RANGE; dY++)
            {
                for (int dZ = -XZ_RADIUS; dZ <= XZ_RADIUS; dZ++)
                {
                    int cx = originChunkPosX + dX;
                    int cy = originChunkPosY + dY;
                    int cz = originChunkPosZ + dZ;

                    string status;
                    int bytesLen = 0;
                    try
                    {
                        // The dimension argument is fixed at 1, the mini-dimension id used
                        // throughout these commands.
                        var bytesObj = GetChunkMethod.Invoke(gameDb, new object[] { cx, cy, cz, 1 });
                        if (bytesObj is byte[] bytes)
                        {
                            bytesLen = bytes.Length;
                            // A zero-length array is listed separately from null and does not
                            // count toward presentCount.
                            if (bytes.Length > 0)
                            {
                                status = "PRESENT";
                                presentCount++;
                            }
                            else
                            {
                                status = "empty (0 bytes)";
                            }
                        }
                        else
                        {
                            status = "null";
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed read is reported for that coordinate only, and the probe
                        // continues with the remaining chunks.
                        status = "ERR: " + ex.GetType().Name;
                    }

                    probeSb.AppendLine($"  ({dX,2},{dY,2},{dZ,2}) ({cx,7},{cy,4},{cz,7}) {bytesLen,6}  {status}");
                }
            }
        }

        probeSb.AppendLine();
        probeSb.AppendLine($"Probe summary: {presentCount} chunk(s) PRESENT on disk for this ship.");

        // The diagnosis text is chosen by presentCount alone, so even one present chunk selects
        // the load-side message.
        if (presentCount > 0)
        {
            probeSb.AppendLine();
            probeSb.AppendLine("DIAGNOSIS: chunks ARE in the savegame database. The bug is on the");
            probeSb.AppendLine("LOAD side -- on world boot, these chunks aren't being pulled from");
            probeSb.AppendLine("disk back into server.loadedChunks. Fix path: read chunk bytes via");
            probeSb.AppendLine("gameDatabase.GetChunk, deserialize via ServerChunk.FromBytes, inject");
            probeSb.AppendLine("into both the wrapper's local chunks dict AND server.loadedChunks.");
        }
        else
        {
            probeSb.AppendLine();
            probeSb.AppendLine("DIAGNOSIS: chunks are NOT on disk despite the dirty-marker logging");
            probeSb.AppendLine("\"Marked N mini-dim chunk(s) dirty for save\" before each save event.");
            probeSb.AppendLine("The engine's SaveAllDirtyLoadedChunks must be skipping our chunks");
            probeSb.AppendLine("for a reason we haven't identified yet -- possibly a chunk-Y filter,");
            probeSb.AppendLine("dim-1 special-case, or chunksCopy timing. Fix path: bypass the");
            probeSb.AppendLine("engine and call gameDatabase.SetChunks(...) directly in");
            probeSb.AppendLine("OnGameWorldSave with our own DbChunk list.");
        }

        string report = probeSb.ToString();
        CommandLogHelper.DumpToServerLog(sapi, "ship/verify-saved-chunks", report);

        return TestOutput.Success(report);
    }
} // end ShipVerifySavedChunksCommand
