/*
 * Streams lifecycle events as one JSON object per line, each stamped with milliseconds since the
 * trace started. Start opens the file and writes trace_started, and the Emit methods build
 * event-specific fields. WriteShip adds the ship's id, sub-dimension and position, applies the
 * ship-id filter, and passes the row to Write. Write appends and flushes under writeLock and
 * closes the trace itself once the time limit has passed. The chunk hook is added and removed
 * separately from Start and Stop, and it writes nothing while no trace is active.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util;

/// <summary>
/// Server-wide lifecycle trace: ship spawn, load rebind and despawn, mini-dimension chunk column loads
/// and savegame bookends, streamed as JSON lines to ModData/rentevo/traces. A row is written and
/// flushed as it happens, so a crash keeps everything before it; Stop writes a trace_stopped
/// sentinel and closes the file.
/// </summary>
public static class ShipLifecycleLog
{
    /// <summary>
    /// Guards writer, the trace settings and RowCount, all of which Start, StopAndClose and Write
    /// touch.
    /// </summary>
    private static readonly object writeLock = new object();
    private static StreamWriter? writer;
    private static ICoreServerAPI? serverApi;
    private static string filePath = "";
    private static long startMs;
    /// <summary>
    /// A value of 0 means the trace has no time limit.
    /// </summary>
    private static long stopAtMs;
    /// <summary>
    /// A value of -1 disables the ship-id filter in WriteShip.
    /// </summary>
    private static long shipIdFloor = -1;
    /// <summary>
    /// Holding the delegate lets Unsubscribe detach the same instance, and it makes a second
    /// Subscribe a no-op.
    /// </summary>
    private static ChunkColumnLoadedDelegate? chunkHandler;

    public static bool IsActive { get; private set; }

    public static int RowCount { get; private set; }

    /// <summary>Starts streaming (an active trace is closed first). thresholdMs &gt; 0 stops the trace
    /// after that long; minShipId &gt;= 0 logs only ships with that id or above; scope labels the file.</summary>
    public static string Start(ICoreServerAPI sapi, long thresholdMs, long minShipId, string scope)
    {
        // Any open trace is closed before the new writer replaces it, and its close message is
        // folded into the returned text.
        string prior = IsActive ? " (closed prior trace: " + StopAndClose() + ")" : "";
        string dir = sapi.GetOrCreateDataPath(Path.Combine("ModData", "rentevo", "traces"));
        string label = string.IsNullOrEmpty(scope) ? "" : "-" + scope;
        lock (writeLock)
        {
            serverApi = sapi;
            filePath = Path.Combine(dir, $"lifecycle-{DateTime.Now:yyyyMMdd-HHmmss}{label}.jsonl");
            // The file name has one-second resolution, and append is false. Two starts in the same
            // second with the same scope therefore target one path, and the second start truncates
            // it.
            writer = new StreamWriter(filePath, false, Encoding.UTF8);
            startMs = sapi.World.ElapsedMilliseconds;
            // A thresholdMs of 0 or less leaves stopAtMs at 0, so Write never auto-stops the
            // trace.
            stopAtMs = thresholdMs > 0 ? startMs + thresholdMs : 0;
            shipIdFloor = minShipId;
            RowCount = 0;
            IsActive = true;
        }
        // This row is written only after IsActive is set, because Write ignores calls while the
        // trace is inactive. It becomes row 1.
        Write("trace_started", $"\"scope\":{Q(scope)},\"thresholdMs\":{thresholdMs},\"minShipId\":{minShipId}");
        return $"Lifecycle trace streaming to {filePath}{prior}";
    }

    public static string StopAndClose()
    {
        if (!IsActive) return "No lifecycle trace active.";
        // The value is RowCount + 1 because this sentinel row is counted once written. With 10
        // earlier rows it records 11, which matches RowCount afterwards.
        Write("trace_stopped", $"\"rows\":{RowCount + 1}");
        lock (writeLock)
        {
            // IsActive is cleared and writer nulled under the lock. A Write already past its
            // IsActive check then sees writer == null and returns.
            IsActive = false;
            writer?.Dispose();
            writer = null;
        }
        return $"Closed lifecycle trace {filePath} ({RowCount} rows).";
    }

    /// <summary>Logs every mini-dimension chunk column the server loads while the trace runs.</summary>
    public static void SubscribeChunkEvents(ICoreServerAPI sapi)
    {
        if (chunkHandler != null) return;
        chunkHandler = (coord, chunks) =>
        {
            // coord.Y carries the chunk Z coordinate. Columns that map to -1, meaning world
            // columns, are not logged.
            int subDimId = TryDeriveSubDimId(coord.X, coord.Y);
            if (subDimId >= 0) Write("chunk_column_loaded", $"\"cx\":{coord.X},\"cz\":{coord.Y},\"subDimId\":{subDimId},\"chunks\":{chunks?.Length ?? 0}");
        };
        sapi.Event.ChunkColumnLoaded += chunkHandler;
    }

    public static void UnsubscribeChunkEvents(ICoreServerAPI sapi)
    {
        if (chunkHandler == null) return;
        sapi.Event.ChunkColumnLoaded -= chunkHandler;
        chunkHandler = null;
    }

    /// <summary>The sub-dimension a chunk column of the mini-dimension layer belongs to, or -1 for a
    /// world column (one below the first slot origin).</summary>
    public static int TryDeriveSubDimId(int chunkX, int chunkZ)
    {
        int x = chunkX * GlobalConstants.ChunkSize, z = chunkZ * GlobalConstants.ChunkSize;
        // A column counts as a world column only when both block X and block Z are under 8192. If
        // either is at or above 8192, the sub-dimension id is looked up from the position.
        if (x < 8192 && z < 8192) return -1;
        return Dimensions.SubDimensionIdForPos(x, z);
    }

    public static void EmitShipSpawn(EntityChunkyShip ship, string reason)
        => WriteShip("ship_spawn", ship, $"\"reason\":{Q(reason)}");

    public static void EmitShipDespawn(EntityChunkyShip ship, EnumDespawnReason reason, DamageSource? damageSource)
        => WriteShip("ship_despawn", ship, $"\"reason\":{Q(reason.ToString())},\"damage\":{Q(damageSource?.Type.ToString() ?? "")}");

    public static void EmitShipLoadRebind(EntityChunkyShip ship, int persistedSubDimId, int boundSubDimId, bool foundExisting)
        => WriteShip("ship_load_rebind", ship, $"\"persistedSubDimId\":{persistedSubDimId},\"boundSubDimId\":{boundSubDimId},\"foundExisting\":{(foundExisting ? "true" : "false")}");

    public static void EmitShipLoadRebindFail(EntityChunkyShip ship, int persistedSubDimId)
        => WriteShip("ship_load_rebind_fail", ship, $"\"persistedSubDimId\":{persistedSubDimId}");

    public static void EmitSavegameSerialize(ICoreServerAPI sapi, bool isStart, int currentlyLoaded, int allocated)
        => Write(isStart ? "savegame_serialize_start" : "savegame_serialize_end", $"\"loadedShips\":{currentlyLoaded},\"allocatedSubdims\":{allocated}");

    public static void EmitSavegameDeserialize(ICoreServerAPI sapi, bool isStart, int currentlyLoaded, int allocated)
        => Write(isStart ? "savegame_deserialize_start" : "savegame_deserialize_end", $"\"loadedShips\":{currentlyLoaded},\"allocatedSubdims\":{allocated}");

    private static void WriteShip(string evt, EntityChunkyShip ship, string fields)
    {
        if (!IsActive || ship == null) return;
        // Ships with an id below the floor are dropped. For example, a floor of 500 drops ship 499
        // and keeps ship 500.
        if (shipIdFloor >= 0 && ship.EntityId < shipIdFloor) return;
        var p = ship.Pos;
        // The invariant culture keeps '.' as the decimal separator, so the numbers stay valid
        // JSON. The sub-dimension id comes from the "dim" watched attribute, defaulting to 0.
        Write(evt, string.Format(CultureInfo.InvariantCulture, "\"shipId\":{0},\"subDimId\":{1},\"x\":{2:F2},\"y\":{3:F2},\"z\":{4:F2},{5}",
            ship.EntityId, ship.WatchedAttributes.GetInt("dim", 0), p.X, p.Y, p.Z, fields));
    }

    private static void Write(string evt, string fields)
    {
        if (!IsActive) return;
        // The timestamp is read before taking the lock. If no server API is bound, the time is 0.
        long now = serverApi?.World.ElapsedMilliseconds ?? 0;
        lock (writeLock)
        {
            if (writer == null) return;
            // The fields are spliced in raw, so callers must pass well-formed JSON fragments and
            // route string values through Q.
            writer.WriteLine($"{{\"t\":{now - startMs},\"event\":{Q(evt)},{fields}}}");
            writer.Flush();
            RowCount++;
        }
        // The threshold is checked after the row is written, so the row that crosses the limit is
        // kept. Excluding trace_stopped stops StopAndClose, which writes that row through Write,
        // from calling itself again.
        if (stopAtMs > 0 && now >= stopAtMs && evt != "trace_stopped") StopAndClose();
    }

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslash added for a quote is not doubled.
    /// Null becomes an empty JSON string. For example, a"b becomes "a\"b".
    /// </summary>
    private static string Q(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
