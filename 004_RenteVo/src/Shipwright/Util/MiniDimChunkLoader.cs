using System;
using System.Collections.Generic;
using System.Reflection;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Util;

/// <summary>
/// Server-side disk loader for mini-dim chunks. Vintagestory internals are reached
/// through reflection.
///
/// For each chunk in a window around the ship's mini-dim anchor:
///   1. read raw bytes via chunkThread.gameDatabase.GetChunk(x, y, z, 1);
///   2. call ServerChunk.FromBytes(bytes, dataPool, world) to deserialize;
///   3. write the result into the server's loadedChunks dict and the
///      BlockAccessorMovable's chunks dict under the same index3d key.
///
/// If reflection could not resolve every member, the loader is disabled and
/// returns 0. Any null along the way also returns 0 for that chunk.
/// </summary>
public static class MiniDimChunkLoader
{
    /// <summary>
    /// Log budget for BlockEntity.Initialize failures in
    /// <c>InitializeBlockEntitiesAfterDiskLoad</c>. Once spent, failures are only counted.
    /// </summary>
    private static readonly LogBudget BeInitFailBudget = new LogBudget(5, 0L);

    /// <summary>
    /// Process-lifetime counter for chunks that do not implement <see cref="IWorldChunk"/>
    /// when block entities are initialized after a disk load.
    /// </summary>
    public static long Diag_ChunkTypeMismatch;

    /// <summary>
    /// Process-lifetime counter for per-BE <c>BlockEntity.Initialize(...)</c> exceptions
    /// caught in the InitializeBlockEntitiesAfterDiskLoad sweep.
    /// </summary>
    public static long Diag_BeInitFailures;

    /// <summary>
    /// Log budget for <c>IWorldChunk</c> cast-mismatch announces.
    /// </summary>
    private static readonly LogBudget ChunkTypeMismatchBudget = new LogBudget(3, 0L);

    // Reflection cache, resolved once.
    private static readonly FieldInfo? ChunkThreadField;
    private static readonly FieldInfo? GameDatabaseField;
    private static readonly FieldInfo? ServerChunkDataPoolField;
    private static readonly FieldInfo? LoadedChunksField;
    private static readonly FieldInfo? WrapperChunksField;
    private static readonly MethodInfo? GetChunkMethod;   // GameDatabase.GetChunk(int, int, int, int) -> byte[]?
    private static readonly MethodInfo? FromBytesMethod;   // ServerChunk.FromBytes(byte[], IServerChunkDataPool, IWorldAccessor) -> ServerChunk?

    // If reflection fails once, we set kill flag and no-op.
    private static readonly bool _disabled;
    private static readonly string _resolutionStatus;

    // Window around the parent's chunk to attempt loading: 3 x 2 x 3 chunks.
    private const int XZ_RADIUS = 1;
    private const int Y_RANGE = 2;

    static MiniDimChunkLoader()
    {
        var serverMainType = typeof(ServerMain);
        var asm = serverMainType.Assembly;
        var chunkThreadType = asm.GetType("Vintagestory.Server.ChunkServerThread");
        var gameDatabaseType = asm.GetType("Vintagestory.Common.GameDatabase");
        var serverChunkType = asm.GetType("Vintagestory.Server.ServerChunk");
        var blockAccessorMovableType = typeof(BlockAccessorMovable);

        ChunkThreadField = serverMainType.GetField("chunkThread", BindingFlags.Instance | BindingFlags.NonPublic);
        GameDatabaseField = chunkThreadType?.GetField("gameDatabase", BindingFlags.Instance | BindingFlags.NonPublic);
        ServerChunkDataPoolField = serverMainType.GetField("serverChunkDataPool", BindingFlags.Instance | BindingFlags.NonPublic);
        LoadedChunksField = serverMainType.GetField("loadedChunks", BindingFlags.Instance | BindingFlags.NonPublic);
        WrapperChunksField = blockAccessorMovableType.GetField("chunks", BindingFlags.Instance | BindingFlags.NonPublic);

        // GetChunk(int chunkX, int chunkY, int chunkZ, int dimension) -> byte[]?
        GetChunkMethod = gameDatabaseType?.GetMethod(
            "GetChunk",
            BindingFlags.Public | BindingFlags.Instance,
            binder: null,
            types: new[] { typeof(int), typeof(int), typeof(int), typeof(int) },
            modifiers: null);

        // Static ServerChunk.FromBytes(byte[], IServerChunkDataPool, IWorldAccessor) -> ServerChunk?
        FromBytesMethod = serverChunkType?.GetMethod(
            "FromBytes",
            BindingFlags.Public | BindingFlags.Static);

        // Any single unresolved member disables the whole loader. ResolutionStatus lists which
        // members resolved and which did not.
        _disabled = ChunkThreadField is null || GameDatabaseField is null || ServerChunkDataPoolField is null
            || LoadedChunksField is null || WrapperChunksField is null || GetChunkMethod is null || FromBytesMethod is null;

        _resolutionStatus = $"chunkThread={(ChunkThreadField is not null ? "OK" : "MISSING")} gameDatabase={(GameDatabaseField is not null ? "OK" : "MISSING")} serverChunkDataPool={(ServerChunkDataPoolField is not null ? "OK" : "MISSING")} loadedChunks={(LoadedChunksField is not null ? "OK" : "MISSING")} wrapperChunks={(WrapperChunksField is not null ? "OK" : "MISSING")} GetChunk={(GetChunkMethod is not null ? "OK" : "MISSING")} FromBytes={(FromBytesMethod is not null ? "OK" : "MISSING")}";
    }

    public static string ResolutionStatus => _resolutionStatus;

    public static bool Disabled => _disabled;

    /// <summary>
    /// Deserializes each chunk in a window around the parent's anchor and inserts it
    /// into BOTH the server's loaded-chunk cache and the mini-dim's chunk cache.
    /// Returns how many chunks were loaded (0 if nothing or feature disabled).
    /// </summary>
    public static int LoadShipChunksFromDisk(ICoreServerAPI sapi, IMiniDimension dim, int subDimId)
    {
        // Returns 0 silently here, so callers can tell "disabled" from "nothing on disk" only
        // through Disabled.
        if (_disabled)
        {
            return 0;
        }

        // Works only when sapi.World is the concrete ServerMain, because every reflected field is
        // read from that instance.
        var serverMain = sapi.World as ServerMain;
        if (serverMain is null)
        {
            return 0;
        }

        // The null-forgiving operators hold because _disabled is false only when every reflected
        // member resolved.
        var chunkThread = ChunkThreadField!.GetValue(serverMain);
        if (chunkThread is null)
        {
            return 0;
        }

        var gameDatabase = GameDatabaseField!.GetValue(chunkThread);
        if (gameDatabase is null)
        {
            return 0;
        }

        var dataPool = ServerChunkDataPoolField!.GetValue(serverMain);
        if (dataPool is null)
        {
            return 0;
        }

        // The dictionaries are used through non-generic IDictionary, so keys go in boxed. index3d
        // must stay a long for the key type to match.
        if (LoadedChunksField!.GetValue(serverMain) is not System.Collections.IDictionary loadedChunks)
        {
            return 0;
        }

        if (WrapperChunksField!.GetValue(dim) is not System.Collections.IDictionary wrapperChunks)
        {
            return 0;
        }

        // Parent anchor in chunk coordinates, decoded from subDimId.
        int xEntry = subDimId % 4096;
        // subDimId is split into a column and a row of 4096. For example, subDimId 4097 gives
        // xEntry 1 and zEntry 1, so parentChunkX = parentChunkZ = 256 + 1 * 512 = 768.
        int zEntry = subDimId / 4096;
        int parentChunkX = 256 + xEntry * 512;
        int parentChunkZ = 256 + zEntry * 512;
        // The Y window is not centred: dy runs 0..Y_RANGE-1, so only chunk rows 256 and 257 are
        // tried.
        int parentChunkY = 256;

        int loaded = 0;
        // The window is 3 x 2 x 3 = 18 chunks, so the return value is at most 18.
        for (int dx = -XZ_RADIUS; dx <= XZ_RADIUS; dx++)
        {
            for (int dy = 0; dy < Y_RANGE; dy++)
            {
                for (int dz = -XZ_RADIUS; dz <= XZ_RADIUS; dz++)
                {
                    int cx = parentChunkX + dx;  // Already in chunk-space, not block-space.
                    int cy = parentChunkY + dy;
                    int cz = parentChunkZ + dz;

                    if (TryLoadOneChunk(sapi, serverMain, gameDatabase, dataPool, loadedChunks, wrapperChunks, dim, cx, cy, cz))
                    {
                        loaded++;
                    }
                }
            }
        }

        // loaded also counts chunks that were already in memory, so mass is recalculated on repeat
        // calls as well.
        if (loaded > 0)
        {
            // Chunks were inserted via reflection, so recompute mass and center of mass
            // from the chunks now present.
            if (dim is BlockAccessorMovable blockAccessorMovable)
            {
                try
                {
                    blockAccessorMovable.RecalculateCenterOfMass(sapi.World);
                }
                catch (Exception e)
                {
                    // A failed recalculation is only logged. The returned count is unaffected.
                    sapi.Logger.Warning("[Shipwright] MiniDimChunkLoader: RecalculateCenterOfMass threw: {0}: {1}. Mass / COM may stay at zero until next block write triggers an internal recalc.", e.GetType().Name, e.Message);
                }
            }
        }

        return loaded;
    }

    /// <summary>
    /// Returns true when the chunk is present in memory after the call, whether it was already
    /// loaded or just read from disk.
    /// </summary>
    private static bool TryLoadOneChunk(
        ICoreServerAPI sapi,
        ServerMain serverMain,
        object gameDatabase,
        object dataPool,
        System.Collections.IDictionary loadedChunks,
        System.Collections.IDictionary wrapperChunks,
        IMiniDimension dim,
        int cx,
        int cy,
        int cz)
    {
        // Dimension 1 here must match the dimension passed to GetChunk below, and the same key is
        // used for both dictionaries.
        long index3d = serverMain.WorldMap.ChunkIndex3D(cx, cy, cz, 1);
        // An already-loaded chunk is neither deserialized again nor has its block entities
        // re-initialized, so repeat calls never run Initialize twice on the same chunk object.
        if (loadedChunks.Contains(index3d))
        {
            // Already loaded. Just ensure wrapper sees it.
            if (!wrapperChunks.Contains(index3d))
            {
                // Copies the server's instance so both dictionaries refer to one chunk object.
                wrapperChunks[index3d] = loadedChunks[index3d];
            }
            MarkDirtyForClientSend(dim, cx, cy, cz);
            return true;
        }

        // GetChunk: raw bytes blob from the game database.
        byte[]? bytes;
        try
        {
            // Exceptions thrown inside GetChunk arrive wrapped in TargetInvocationException, and
            // that wrapper is the type name that gets logged.
            bytes = GetChunkMethod!.Invoke(gameDatabase, new object[] { cx, cy, cz, 1 }) as byte[];
        }
        catch (Exception e)
        {
            sapi.Logger.Warning("[Shipwright] MiniDimChunkLoader: gameDatabase.GetChunk({0},{1},{2},1) threw: {3}: {4}",
                cx, cy, cz, e.GetType().Name, e.Message);
            return false;
        }

        // A null or empty blob means nothing is stored for this coordinate. It is skipped without
        // logging and not counted.
        if (bytes is null || bytes.Length == 0)
        {
            return false;
        }

        // FromBytes: static deserializer that constructs a ServerChunk from the raw blob.
        object? serverChunk;
        try
        {
            // The null target is required because FromBytes is static.
            serverChunk = FromBytesMethod!.Invoke(null, new object[] { bytes, dataPool, sapi.World });
        }
        catch (Exception e)
        {
            sapi.Logger.Warning("[Shipwright] MiniDimChunkLoader: ServerChunk.FromBytes failed for chunk ({0},{1},{2}): {3}: {4}",
                cx, cy, cz, e.GetType().Name, e.Message);
            return false;
        }

        if (serverChunk is null)
        {
            return false;
        }

        // Insert into BOTH dicts: the server's loadedChunks and the wrapper's chunks mirror.
        loadedChunks[index3d] = serverChunk;
        wrapperChunks[index3d] = serverChunk;

        // Only freshly deserialized chunks reach this call.
        InitializeBlockEntitiesAfterDiskLoad(sapi, serverChunk);
        MarkDirtyForClientSend(dim, cx, cy, cz);
        return true;
    }

    /// <summary>
    /// Calls .Initialize(sapi) on each block entity of a chunk loaded from disk so its
    /// tick listeners are registered.
    ///
    /// If the chunk reference does NOT implement IWorldChunk, we increment
    /// Diag_ChunkTypeMismatch, emit a budget-bounded warning naming the type and skip.
    ///
    /// If a single BE.Initialize(...) throws, we increment Diag_BeInitFailures, log within
    /// budget, try BlockEntity.UnregisterAllTickListeners() and continue with the rest.
    /// </summary>
    private static void InitializeBlockEntitiesAfterDiskLoad(ICoreServerAPI sapi, object serverChunkObj)
    {
        if (serverChunkObj is not IWorldChunk serverChunk)
        {
            // The counter is never reset.
            Diag_ChunkTypeMismatch++;
            // Verdicts other than Emit and Announce fall through, so the mismatch is counted
            // without logging.
            switch (ChunkTypeMismatchBudget.Next())
            {
                case LogVerdict.Emit:
                    sapi.Logger.Warning(
                        "[RA:ship/chunkload] InitializeBlockEntitiesAfterDiskLoad: chunk reference does not implement IWorldChunk (actual type: {0}). Skipping BE init -- mini-dim BEs on this ship will be zombies (no tick listeners).",
                        serverChunkObj?.GetType().FullName ?? "<null>");
                    break;
                case LogVerdict.Announce:
                    sapi.Logger.Warning(
                        "[RA:ship/chunkload] chunk-type-mismatch budget of {0} lines spent; further occurrences are counted only in Diag_ChunkTypeMismatch. The reflected type does not change between chunks, so this is one fact, not many.",
                        ChunkTypeMismatchBudget.Budget);
                    break;
            }
            return;
        }
        // A chunk with no block entities produces no summary line.
        if (serverChunk.BlockEntities == null || serverChunk.BlockEntities.Count == 0)
        {
            return;
        }

        int initialized = 0;
        int failed = 0;
        foreach (var kvp in serverChunk.BlockEntities)
        {
            BlockEntity? be = kvp.Value;
            // Null entries are skipped and count neither as initialized nor as failed.
            if (be == null) continue;
            try
            {
                be.Initialize(sapi);
                initialized++;
            }
            catch (Exception e)
            {
                failed++;
                Diag_BeInitFailures++;
                switch (BeInitFailBudget.Next())
                {
                    case LogVerdict.Emit:
                        sapi.Logger.Notification(
                            "[RA:ship/chunkload] BE.Initialize threw for {0} @{1}: {2}: {3}\n{4}",
                            be.GetType().Name, be.Pos, e.GetType().Name, e.Message, e.StackTrace);
                        break;
                    case LogVerdict.Announce:
                        sapi.Logger.Notification(
                            "[RA:ship/chunkload] BE.Initialize failure budget of {0} stack traces spent; further failures are reported only as the 'N failed' figure in the summary line below. A repeating failure is the same BE class every time, so the traces above already identify it.",
                            BeInitFailBudget.Budget);
                        break;
                }
                // Best-effort: clean up any tick listeners registered before the throw.
                try { be.UnregisterAllTickListeners(); } catch { }
            }
        }

        // The summary is logged only if at least one block entity was attempted.
        if (initialized > 0 || failed > 0)
        {
            ModLog.Debug(sapi.Logger,
                $"[RA:ship/chunkload] Initialized {initialized} BEs ({failed} failed) " +
                "in disk-loaded mini-dim chunk. Tick listeners (BEBehaviorBurning, farmland growth, barrel sealed-recipe, etc.) are now active for these BEs.");
        }
    }

    /// <summary>
    /// Dimensions other than BlockAccessorMovable are not marked dirty.
    /// </summary>
    private static void MarkDirtyForClientSend(IMiniDimension dim, int cx, int cy, int cz)
    {
        // Mark the chunk dirty so it is sent to connected players.
        // BlockAccessorMovable.MarkChunkDirty takes BLOCK coords, not chunk coords.
        if (dim is not BlockAccessorMovable bam)
        {
            return;
        }

        // Exceptions are swallowed, so marking a chunk dirty never changes the load result.
        try
        {
            // Converts chunk coordinates to block coordinates. With a ChunkSize of 32, chunk 256
            // becomes block 8192.
            bam.MarkChunkDirty(cx * GlobalConstants.ChunkSize, cy * GlobalConstants.ChunkSize, cz * GlobalConstants.ChunkSize);
        }
        catch
        {
        }
    }
}
