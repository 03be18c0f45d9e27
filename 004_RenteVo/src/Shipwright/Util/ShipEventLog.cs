/*
 * Records ship-related interaction events for one player/ship pair as JSON Lines, buffering rows
 * in memory and writing them to a file when the trace ends. Start captures the server API, a fresh
 * session GUID, the player and ship ids, the start tick and an optional deadline. Each Emit*
 * method then checks IsActive and, in most of them, the traced ship id; it checks the deadline,
 * takes rowsLock and calls a Format* method. That Format* method builds one JSON object in a
 * per-thread StringBuilder and adds it to the shared rows list. StopAndWriteInternal snapshots and
 * clears that list under the lock, then writes the snapshot outside it. ComputeTrippedAxis
 * classifies the hull-immutability rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util;

/// <summary>Append-only JSONL trace of non-physical ship event history for a
/// single traced player/ship pair.
///
/// Row types written by this journal:
///   - raycast_hit / raycast_miss: raycast observations against a ship.
///   - reach_check_pass / reach_check_fail: reach measurements with the
///     player/target positions and the ship's entity and currentpos pose.
///   - pose_sync: ship pose on either side with interp state and tick dt.
///   - block_interaction: block interaction lifecycle rows.
///   - lurch_marker: operator-placed marker rows.
///   - block_place_attempt / block_break_attempt: place/break attempts on
///     ship blocks.
///   - hull_immutability_block: blocked actions with the tripped axis.
///   - orphan_shed: orphaned-block shedding (normal and aborted arm).
///   - item_spawn_anchor: item drops rewritten into world coordinates.
///   - gui_range_check: dialog range checks.
///   - projectile_vs_hull_test: projectile impacts with optional hull-hit data.
///   - door_state_change: tracked door open-state transitions.
///   - interaction_packet / placebreak_packet / placebreak_verdict: raw
///     packet payloads and verdicts.
///   - spill_attempt, be_interact_outcome, block_override_outcome.
///
/// Rows are buffered in memory under a lock and written to a file in the
/// mod's traces folder on stop, on deadline crossing, or when a new trace
/// replaces an active one.</summary>
public static class ShipEventLog
{
    /// <summary>
    /// Written only inside rowsLock, by Start and StopAndWriteInternal. Every Emit* method reads it
    /// without the lock as a cheap first gate, so once it is false an emit returns before reading
    /// anything else.
    /// </summary>
    public static bool IsActive { get; private set; } = false;
    /// <summary>
    /// Copied into the schema_version field of every row header and into the message returned by
    /// Start.
    /// </summary>
    public const int SchemaVersion = 7;

    /// <summary>(playerId, shipId) of the active trace, or (-1, -1) when no trace
    /// is active.</summary>
    public static (long, long) ActiveTarget => IsActive ? (tracePlayerId, traceShipId) : (-1, -1);

    /// <summary>
    /// Takes rowsLock so the count is read consistently with concurrent appends. It counts rows
    /// buffered for the current trace and drops to 0 after a flush or a new Start.
    /// </summary>
    public static int RowCount { get { lock (rowsLock) { return rows.Count; } } }

    /// <summary>
    /// Guid.Empty until the first Start. Each Start assigns a new GUID, so rows from different
    /// traces carry different session_id values even when they target the same player and ship.
    /// </summary>
    private static Guid sessionId = Guid.Empty;
    /// <summary>
    /// Used only in the flush filename and in ActiveTarget; no Emit* method filters on the player
    /// id.
    /// </summary>
    private static long tracePlayerId = -1;
    /// <summary>
    /// Compared against the shipId argument of the filtering Emit* methods. It is -1 before the
    /// first Start and keeps its value after a stop, so IsActive is what stops emission once a
    /// trace ends.
    /// </summary>
    private static long traceShipId = -1;
    /// <summary>
    /// Holds finished JSON strings, one per row, in append order. It is read and changed only under
    /// rowsLock, and the Format* methods add to it directly, so they must run with that lock held.
    /// </summary>
    private static readonly List<string> rows = new List<string>(1024);
    /// <summary>
    /// Guards rows, the row-count cap flag and the trace identity fields that Start sets. It is
    /// released before the file write, so appending threads never wait on disk I/O.
    /// </summary>
    private static readonly object rowsLock = new object();

    /// <summary>
    /// World.ElapsedMilliseconds at Start; each row's elapsed_ms is the current tick minus this
    /// value.
    /// </summary>
    private static long startTickMs = 0;
    /// <summary>
    /// Absolute server tick at which the trace auto-stops, or 0 for no deadline.
    /// DeadlineCrossedAndStopped treats 0 as disabled.
    /// </summary>
    private static long stopAtTickMs = 0;
    /// <summary>
    /// Captured at Start. Every emit reuses it for the clock, and the flush reuses it for the data
    /// path and the logger. If it is null at flush time, the buffer is discarded instead of
    /// written.
    /// </summary>
    private static ICoreServerAPI serverApi = null;

    /// <summary>Cap on buffered row count. Once reached, further events are
    /// dropped and a single warning is written to the server log per trace.
    /// Manual /ra ship trace-events stop still works at any row count.</summary>
    private const int MaxRows = 1_000_000;
    /// <summary>
    /// Reset by each Start, so the buffer-full warning appears at most once per trace rather than
    /// once per server run.
    /// </summary>
    private static bool capWarningEmitted = false;

    /// <summary>Label threaded into the flush filename so traces produced within
    /// the same server process are distinguishable on disk. Set at Start;
    /// suffixed as -&lt;label&gt; on flush if non-empty.
    /// Example: shipevent-log-pN-sM-YYYYMMDD-HHMMSS-baseline.jsonl.</summary>
    private static string traceLabel = "";

    // Per-thread scratch StringBuilder reused across every Format* call on
    // the same thread.
    [ThreadStatic]
    private static StringBuilder _scratch;

    /// <summary>
    /// Returns this thread's builder, creating it with a 1024-character capacity on first use and
    /// clearing it on every call. Each Format* turns the builder into a string before returning, so
    /// one row's text never leaks into the next. A Format* that called another Format* mid-build
    /// would clear and overwrite the first row's text.
    /// </summary>
    private static StringBuilder GetScratch()
    {
        // The lazy creation happens once per thread because the backing field is ThreadStatic, so
        // a builder is never shared between threads.
        var sb = _scratch ?? (_scratch = new StringBuilder(1024));
        sb.Clear();
        return sb;
    }

    // ------------------------------------------------------------ public API

    /// <summary>Begin a new ship-event trace.
    ///
    /// If a prior trace is already active when Start is called, the prior
    /// buffer is flushed to its own file before the new trace begins, and the
    /// returned message names that file.</summary>
    public static string Start(ICoreServerAPI api, long playerId, long shipId, double durationSeconds, string label = "")
    {
        // Stays empty unless a prior trace is flushed below; when set, it is appended to the
        // returned message.
        string flushNote = "";
        if (IsActive)
        {
            // Flushes the old buffer to its own file under the old player, ship and label, because
            // those fields are overwritten only afterwards inside the lock. The note includes
            // whatever StopAndWriteInternal returns, which may be a failure message instead of a
            // path.
            string prior = StopAndWriteInternal();
            flushNote = " (auto-flushed prior trace to " + prior + ")";
        }

        // All identity fields change together under the lock. A Format* running on another thread
        // therefore sees either the old trace's session id and start tick or the new ones, never a
        // mix.
        lock (rowsLock)
        {
            serverApi = api;
            sessionId = Guid.NewGuid();
            tracePlayerId = playerId;
            traceShipId = shipId;
            // A null label is stored as empty, which yields no filename suffix and no label clause
            // in the message.
            traceLabel = label ?? "";
            rows.Clear();
            // All row timing uses the server world's millisecond clock. Wall-clock time appears
            // only in the flush filename.
            startTickMs = api.World.ElapsedMilliseconds;
            // Example: a start at tick 50000 with durationSeconds 30.5 gives 50000 + 30500 =
            // 80500. Zero or negative durations store 0, which disables the deadline. The cast to
            // long truncates any fraction of a millisecond.
            stopAtTickMs = durationSeconds > 0 ? startTickMs + (long)(durationSeconds * 1000.0) : 0;
            // Re-arms the once-per-trace buffer-full warning for the new session.
            capWarningEmitted = false;

            // Set last inside the lock, after every field it depends on holds its new value.
            IsActive = true;
        }

        // The message prints the session GUID in the N format (32 hex digits, no hyphens). Rows
        // carry the same GUID in the hyphenated D format, so matching a message to a file means
        // comparing the two forms.
        return $"Started ship-events trace for player {playerId}, "
             + $"ship {shipId}, duration {(durationSeconds > 0 ? durationSeconds.ToString("F1") + "s" : "no auto-stop")}"
             + (string.IsNullOrEmpty(traceLabel) ? "" : ", label '" + traceLabel + "'")
             + $" [session {sessionId:N} schema v{SchemaVersion}]."
             + flushNote;
    }

    /// <summary>
    /// Public stop entry point. When no trace is active it returns a notice instead of writing an
    /// empty file; otherwise it returns the flush result string.
    /// </summary>
    public static string StopAndWrite()
    {
        // Without this gate, a stop with no active trace would still write a file from the
        // leftover identity fields.
        if (!IsActive) return "No ship-events trace active.";
        return StopAndWriteInternal();
    }

    /// <summary>
    /// Shared by the public stop, the auto-flush in Start and the deadline check. It builds the
    /// file name first, then snapshots, deactivates and clears under the lock, and finally writes
    /// outside the lock. IsActive is already false when the write starts, so a failed write loses
    /// that snapshot and the returned string is the only report.
    /// </summary>
    private static string StopAndWriteInternal()
    {
        // Read once into a local so the null check and the later calls use the same reference.
        ICoreServerAPI api = serverApi;
        if (api == null)
        {
            // With no API reference there is no data path, so the trace is ended and its rows are
            // dropped rather than left active.
            lock (rowsLock) { IsActive = false; rows.Clear(); }
            return "Trace state corrupted (no server API ref); buffer cleared.";
        }
        // The traces folder path is resolved through the server API under ModData/rentevo/traces;
        // the file name is joined to it below.
        string dataPath = api.GetOrCreateDataPath(Path.Combine("ModData", "rentevo", "traces"));
        // Local wall-clock time to the second. Two flushes for the same player, ship and label
        // within one second produce the same file name.
        string ts = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string labelSuffix = string.IsNullOrEmpty(traceLabel) ? "" : "-" + traceLabel;
        // The label is inserted into the file name as given, without escaping.
        string file = $"shipevent-log-p{tracePlayerId}-s{traceShipId}-{ts}{labelSuffix}.jsonl";

        string destPath = Path.Combine(dataPath, file);

        List<string> snapshot;
        int rowCount;
        lock (rowsLock)
        {
            // Copies the list so the lock can be released before disk I/O. The Clear right after
            // it frees the shared buffer for the next trace.
            snapshot = new List<string>(rows);
            // The snapshot, the deactivation and the clear happen together inside one lock.
            IsActive = false;
            rows.Clear();
        }

        rowCount = snapshot.Count;

        try
        {
            // Because append is false, an existing file with the same name is overwritten.
            // Encoding.UTF8 makes the StreamWriter write a byte-order mark at the start of the
            // file. Each buffered string becomes one line, which gives the JSONL layout.
            using (var writer = new StreamWriter(destPath, false, Encoding.UTF8))
            {
                foreach (var row in snapshot) writer.WriteLine(row);
            }
        }
        catch (Exception ex)
        {
            // Any path or I/O error is reported only in the returned message. The rows were
            // already cleared from memory, so nothing is retried.
            return $"Trace flush failed: {ex.GetType().Name}: {ex.Message}";
        }

        // rowCount comes from the snapshot, so it matches the number of lines the writer produced.
        return $"Wrote {rowCount} ship-event rows to {destPath}";
    }

    /// <summary>Append one raycast_hit row: hit point, block code, distance,
    /// ray faces, plus the ship's entity pose, currentpos pose and interp
    /// state.</summary>
    public static void EmitRaycastHit(
        long shipId, Vec3d hit, string blockCode,
        double distance, string rayFaces,
        Vec3d entityPos, float entityYaw,
        Vec3d dimCurrentPos, float dimCurrentPosYaw,
        float interpCurrentYaw, int interpQueueCount)
    {
        // Both early returns run before the try and without the lock, so an inactive trace or
        // another ship costs only two field reads.
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            // The null-conditional keeps a missing API reference from throwing; a clock value of 0
            // can never exceed a deadline.
            long now = api?.World.ElapsedMilliseconds ?? 0;
            // A crossed deadline flushes the whole trace, and the event that noticed it is not
            // recorded.
            if (DeadlineCrossedAndStopped(now)) return;

            // The size check and the append share one lock, so the row count cannot pass MaxRows
            // between them.
            lock (rowsLock)
            {
                if (BufferFull()) return;
                // Formatting runs inside the lock because each Format* method adds to rows itself.
                FormatRaycastHit(now, shipId, hit, blockCode, distance, rayFaces,
                    entityPos, entityYaw, dimCurrentPos, dimCurrentPosYaw, interpCurrentYaw, interpQueueCount);
            }
        }
        catch
        {
            // Never let instrumentation throw into the caller.
        }
    }

    /// <summary>Append one raycast_miss row with the ray origin, direction and
    /// maximum range. Not filtered by ship.</summary>
    public static void EmitRaycastMiss(Vec3d origin, Vec3d direction, double maxRange)
    {
        if (!IsActive) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                // The miss row records only the ray itself: it has no ship_id or dimension field.
                FormatRaycastMiss(now, origin, direction, maxRange);
            }
        }
        catch
        {
            // Never let instrumentation throw into the caller.
        }
    }

    /// <summary>Append one reach_check_pass / reach_check_fail row.
    ///
    /// Records (allowedDistance, measuredDistance) plus the body-relationship
    /// tuple: where the player is, where the target is, and the server's
    /// entity pose and currentpos pose for the ship.</summary>
    public static void EmitReachCheck(
        long shipId,
        Vec3d player, Vec3d target,
        double measuredDistance, double allowedDistance, bool passed,
        Vec3d serverEntityPos, float serverEntityYaw,
        Vec3d serverDimCurrentPos, float serverDimCurrentPosYaw)
    {
        // Events for other ships return before any clock read. A deadline is therefore noticed
        // only by events for the traced ship or by the emitters that do not filter on ship.
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                FormatReachCheck(now, shipId, player, target,
                    measuredDistance, allowedDistance, passed,
                    serverEntityPos, serverEntityYaw,
                    serverDimCurrentPos, serverDimCurrentPosYaw);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one pose_sync row recording the ship pose on the given
    /// side: entity pose, currentpos pose, interp current/target yaw, interp
    /// queue count and the tick delta in milliseconds.</summary>
    public static void EmitPoseSync(
        string side, long shipId,
        Vec3d entityPos, float entityYaw,
        Vec3d dimCurrentPos, float dimCurrentPosYaw,
        float interpCurrentYaw, float interpTargetYaw, int interpQueueCount,
        long tickDtMs)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            // The clock is read once per event, and that one value drives both the deadline check
            // and the row's elapsed_ms and server_tick_ms.
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                // side is an arbitrary string copied into the row after JSON escaping; no fixed
                // set of values is enforced here.
                FormatPoseSync(now, side, shipId,
                    entityPos, entityYaw,
                    dimCurrentPos, dimCurrentPosYaw,
                    interpCurrentYaw, interpTargetYaw, interpQueueCount, tickDtMs);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one block_interaction row. Records the target pos, block
    /// code, interaction type and started flag, plus the server's entity pose
    /// and currentpos pose for the ship.</summary>
    public static void EmitBlockInteraction(
        long shipId, int targetX, int targetY, int targetZ,
        string blockCode, string interactionType, bool started,
        Vec3d serverEntityPos, float serverEntityYaw,
        Vec3d serverDimCurrentPos, float serverDimCurrentPosYaw)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                // The target position arrives as three ints and is written as integers, while the
                // pose values are written as doubles.
                FormatBlockInteraction(now, shipId, targetX, targetY, targetZ,
                    blockCode, interactionType, started,
                    serverEntityPos, serverEntityYaw,
                    serverDimCurrentPos, serverDimCurrentPosYaw);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one lurch_marker row with an id and optional note. A
    /// shipId of -1 is accepted regardless of the traced ship.</summary>
    public static void EmitLurchMarker(long shipId, int lurchId, string? note)
    {
        if (!IsActive) return;
        // The row keeps the shipId argument, so a marker emitted with -1 shows ship_id -1 rather
        // than the traced ship's id.
        if (shipId != -1 && shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                FormatLurchMarker(now, shipId, lurchId, note);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one block_place_attempt row. Records the target pos,
    /// offset flag, face, hit position, player and eye positions, ship yaw
    /// values and the resolved block/item codes. The row is always written
    /// with allowed = true and a null reason.</summary>
    public static void EmitBlockPlaceAttempt(
        long shipId, int targetX, int targetY, int targetZ,
        int didOffset, int onBlockFace, string onBlockFaceCode,
        double hitX, double hitY, double hitZ,
        double playerPosX, double playerPosY, double playerPosZ,
        double playerEyeX, double playerEyeY, double playerEyeZ,
        double shipEntityPosYaw, double shipDimCurrentPosYaw,
        string resolvedHCode, string resolvedVCode, string itemCode)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                // Hit, player and eye coordinates arrive as separate doubles rather than Vec3d, so
                // no null position can throw while this row is formatted.
                FormatBlockPlaceAttempt(now, shipId, targetX, targetY, targetZ,
                    didOffset, onBlockFace, onBlockFaceCode,
                    hitX, hitY, hitZ,
                    playerPosX, playerPosY, playerPosZ,
                    playerEyeX, playerEyeY, playerEyeZ,
                    shipEntityPosYaw, shipDimCurrentPosYaw,
                    resolvedHCode, resolvedVCode, itemCode);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one block_break_attempt row.
    /// allowed = true means the break was permitted; false means blocked, with
    /// an optional reason.</summary>
    public static void EmitBlockBreakAttempt(
        long shipId, int targetX, int targetY, int targetZ,
        string blockCode, bool allowed, string? reason)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                // allowed and reason are written exactly as passed; a null reason is recorded as
                // JSON null.
                FormatBlockBreakAttempt(now, shipId, targetX, targetY, targetZ,
                    blockCode, allowed, reason);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one hull_immutability_block row. The row carries the
    /// tripped-axis label so the analyst can see which of the four axes
    /// blocked the action.</summary>
    public static void EmitHullImmutabilityBlock(
        long shipId, int subDimId,
        int targetX, int targetY, int targetZ,
        double angularY, double verticalY,
        double horizontalX, double horizontalZ,
        double motionEpsilon, bool isDocked,
        string playerUid, string playerName)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            // Computed before the lock because it reads only the arguments. Example: with
            // motionEpsilon 0.01, angularY 0.5 and the other three values 0, the row records
            // angular_y.
            string trippedAxis = ComputeTrippedAxis(angularY, verticalY, horizontalX, horizontalZ, motionEpsilon);

            lock (rowsLock)
            {
                if (BufferFull()) return;
                FormatHullImmutabilityBlock(now, shipId, subDimId,
                    targetX, targetY, targetZ,
                    angularY, verticalY, horizontalX, horizontalZ, motionEpsilon,
                    isDocked, trippedAxis, playerUid, playerName);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one orphan_shed row for a completed shed, with the
    /// spawned item entity ids and spawn positions. See EmitOrphanShedAborted
    /// for the aborted arm.</summary>
    public static void EmitOrphanShed(
        long shipId, int subDimId,
        Vec3i triggerLocal,
        int orphanCount, int solidCountBefore,
        IReadOnlyList<long> itemEntityIds,
        IReadOnlyList<Vec3d> itemSpawnPositions)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                // itemEntityIds and itemSpawnPositions become two separate JSON arrays, each
                // written at whatever length the caller passed.
                FormatOrphanShedNormal(now, shipId, subDimId, triggerLocal,
                    orphanCount, solidCountBefore,
                    itemEntityIds, itemSpawnPositions);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Records the aborted arm of a shed. It shares the filter and the trigger and count arguments
    /// with EmitOrphanShed but takes no item lists; FormatOrphanShedAborted writes both arrays
    /// empty and leaves the solid count unchanged.
    /// </summary>
    public static void EmitOrphanShedAborted(
        long shipId, int subDimId, Vec3i triggerLocal,
        int orphanCount, int solidCountBefore)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                FormatOrphanShedAborted(now, shipId, subDimId, triggerLocal,
                    orphanCount, solidCountBefore);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one item_spawn_anchor row recording an item drop whose
    /// offset position was rewritten into world coordinates, along with the
    /// ship's entity pose and currentpos pose. The spawned entity id is
    /// written as -1.</summary>
    public static void EmitItemSpawnAnchor(
        long shipId, int subDimId,
        double offsetX, double offsetY, double offsetZ,
        Vec3d worldPos,
        Vec3d shipEntityPos, float shipEntityYaw,
        Vec3d shipDimCurrentPos, float shipDimCurrentPosYaw)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                FormatItemSpawnAnchor(now, shipId, subDimId,
                    offsetX, offsetY, offsetZ,
                    worldPos,
                    shipEntityPos, shipEntityYaw,
                    shipDimCurrentPos, shipDimCurrentPosYaw,
                    -1L);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one gui_range_check row with the raw block-entity
    /// position, the rewritten world position, the player eye position, the
    /// measured distance, the threshold and the verdict. Written with
    /// vanilla_skipped = true; the resolver-bail variant below writes a
    /// ship id of -1, a zero position, distance -1 and vanilla_skipped = false.</summary>
    public static void EmitGuiRangeCheck(
        string dialogClass, long shipId,
        int rawBeX, int rawBeY, int rawBeZ,
        Vec3d rewrittenWorldPos, Vec3d playerEyePos,
        double measuredDistance, double pickingRangeThreshold,
        bool verdictInRange)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                // vanillaSkipped is fixed to true on this path; EmitGuiRangeCheckResolverBail
                // passes false.
                FormatGuiRangeCheck(now, dialogClass, shipId,
                    rawBeX, rawBeY, rawBeZ,
                    rewrittenWorldPos, playerEyePos,
                    measuredDistance, pickingRangeThreshold,
                    verdictInRange, vanillaSkipped: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Has no shipId parameter, so like EmitRaycastMiss it is gated only on IsActive and the
    /// deadline; the traced-ship filter does not apply.
    /// </summary>
    public static void EmitGuiRangeCheckResolverBail(
        string dialogClass, int rawBeX, int rawBeY, int rawBeZ, Vec3d playerEyePos)
    {
        if (!IsActive) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                // Besides the ship id, position and distance values, this path writes the
                // threshold as 0 and the in-range verdict as false.
                FormatGuiRangeCheck(now, dialogClass, -1L,
                    rawBeX, rawBeY, rawBeZ,
                    Vec3d.Zero, playerEyePos,
                    -1.0, 0.0,
                    false, vanillaSkipped: false);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one projectile_vs_hull_test row with the projectile's
    /// position and velocity. When didHitMiniDim is true the hit block's
    /// offset position, world position and block code are written; otherwise
    /// those fields are null. A shipId of -1 is accepted regardless of the
    /// traced ship.</summary>
    public static void EmitProjectileVsHullTest(
        long projectileEntityId, string projectileClass,
        Vec3d projectilePos, Vec3d projectileVelocity,
        long shipId,
        bool didHitMiniDim,
        int hitBlockOffsetX, int hitBlockOffsetY, int hitBlockOffsetZ,
        Vec3d hitBlockWorldPos, string hitBlockCode)
    {
        if (!IsActive) return;
        if (shipId != -1 && shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                // The hit-block values are passed through even on a miss;
                // FormatProjectileVsHullTest decides whether they are written.
                FormatProjectileVsHullTest(now,
                    projectileEntityId, projectileClass,
                    projectilePos, projectileVelocity,
                    shipId, didHitMiniDim,
                    hitBlockOffsetX, hitBlockOffsetY, hitBlockOffsetZ,
                    hitBlockWorldPos, hitBlockCode);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one door_state_change row. Records the door's sub-dim
    /// local position, the prior and new open state, the door kind label and
    /// the block code.</summary>
    public static void EmitDoorStateChange(
        long shipId, int subDimId,
        int doorPosX, int doorPosY, int doorPosZ,
        bool wasOpened, bool isOpenedNow, string doorKind, string? blockCode)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                FormatDoorStateChange(now, shipId, subDimId,
                    doorPosX, doorPosY, doorPosZ,
                    wasOpened, isOpenedNow, doorKind, blockCode);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one interaction_packet row capturing the raw interaction
    /// payload: target position, use type, mouse button, block face, hit
    /// position, hand-interact value, block and item codes, player and eye
    /// positions, and the ship yaw values.</summary>
    public static void EmitInteractionPacket(
        long shipId, int targetX, int targetY, int targetZ,
        int useType, int mouseButton,
        int onBlockFace, string onBlockFaceCode,
        double hitX, double hitY, double hitZ,
        int enumHandInteract, string enumHandInteractCode,
        string? blockCodeAtTarget, string? itemInHandCode,
        double playerPosX, double playerPosY, double playerPosZ,
        double playerEyeX, double playerEyeY, double playerEyeZ,
        double shipEntityPosYaw, double shipDimCurrentPosYaw)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                // Both the numeric value and its code string are stored for the block face and for
                // the hand-interact value, so each can be read without a lookup table.
                FormatInteractionPacket(now, shipId, targetX, targetY, targetZ,
                    useType, mouseButton,
                    onBlockFace, onBlockFaceCode,
                    hitX, hitY, hitZ,
                    enumHandInteract, enumHandInteractCode,
                    blockCodeAtTarget, itemInHandCode,
                    playerPosX, playerPosY, playerPosZ,
                    playerEyeX, playerEyeY, playerEyeZ,
                    shipEntityPosYaw, shipDimCurrentPosYaw);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one placebreak_packet row capturing the raw place/break
    /// payload: target position, mode, offset flag, block face, hit position,
    /// block and item codes, item class, player position and the ship yaw
    /// values.</summary>
    public static void EmitPlacebreakPacket(
        long shipId, int targetX, int targetY, int targetZ,
        int mode,
        int didOffset, int onBlockFace, string onBlockFaceCode,
        double hitX, double hitY, double hitZ,
        string? blockCodeAtTarget, string? itemInHandCode,
        string itemInHandClass,
        double playerPosX, double playerPosY, double playerPosZ,
        double shipEntityPosYaw, double shipDimCurrentPosYaw)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                // itemInHandClass is declared non-nullable, but it still goes through
                // AppendStringField, which writes JSON null for a null value.
                FormatPlacebreakPacket(now, shipId, targetX, targetY, targetZ,
                    mode, didOffset, onBlockFace, onBlockFaceCode,
                    hitX, hitY, hitZ, blockCodeAtTarget,
                    itemInHandCode, itemInHandClass,
                    playerPosX, playerPosY, playerPosZ,
                    shipEntityPosYaw, shipDimCurrentPosYaw);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one placebreak_verdict row with the target position,
    /// mode and verdict of a place/break action.</summary>
    public static void EmitPlacebreakVerdict(
        long shipId, int targetX, int targetY, int targetZ,
        int mode, bool verdict)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                FormatPlacebreakVerdict(now, shipId, targetX, targetY, targetZ,
                    mode, verdict);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one spill_attempt row. Records both positions, the
    /// position-dimension flag, block face, ctrl-key state, liquid content
    /// and litres, block codes at both positions, the liquid-displacement
    /// flag, the returned value, the player position and the ship yaw
    /// values.</summary>
    public static void EmitSpillAttempt(
        long shipId,
        int targetX, int targetY, int targetZ,
        int secondX, int secondY, int secondZ,
        int posDimensionFlag,
        int onBlockFace, string onBlockFaceCode,
        bool ctrlKeyHeld,
        string contentCode, float currentLitres,
        string? blockCodeAtPos, string? blockCodeAtSecondPos,
        bool displacesLiquidsAtPos, bool returned,
        double playerPosX, double playerPosY, double playerPosZ,
        double shipEntityPosYaw, double shipDimCurrentPosYaw)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                // The two positions, the flag and both block codes are copied unchanged; this
                // method does no interpretation of them.
                FormatSpillAttempt(now, shipId, targetX, targetY, targetZ,
                    secondX, secondY, secondZ, posDimensionFlag,
                    onBlockFace, onBlockFaceCode, ctrlKeyHeld,
                    contentCode, currentLitres,
                    blockCodeAtPos, blockCodeAtSecondPos,
                    displacesLiquidsAtPos, returned,
                    playerPosX, playerPosY, playerPosZ,
                    shipEntityPosYaw, shipDimCurrentPosYaw);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one be_interact_outcome row. Records per call the
    /// block-entity class, side, raw and rotated hit positions, mesh angle,
    /// storage layout, slot computation, inventory shape, path hint, item
    /// code and return value.</summary>
    public static void EmitBeInteractOutcome(
        long shipId, int targetX, int targetY, int targetZ,
        string beClass, string side,
        double rawHitX, double rawHitY, double rawHitZ,
        double rotatedHitX, double rotatedHitZ,
        float meshAngle,
        string storagePropsLayout,
        int computedSlotIndex,
        bool chosenSlotEmpty,
        int firstNonEmptySlotIndex,
        int inventoryNonEmptyCount,
        int inventoryTotalSlots,
        bool isUsingSlotSet,
        string pathHint,
        string? itemInHandCode,
        bool returnValue)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                // The slot and inventory numbers are written exactly as computed by the caller, so
                // the row shows the inputs and the outcome of one interaction side by side.
                FormatBeInteractOutcome(now, shipId, targetX, targetY, targetZ,
                    beClass, side,
                    rawHitX, rawHitY, rawHitZ,
                    rotatedHitX, rotatedHitZ, meshAngle,
                    storagePropsLayout,
                    computedSlotIndex, chosenSlotEmpty,
                    firstNonEmptySlotIndex,
                    inventoryNonEmptyCount, inventoryTotalSlots,
                    isUsingSlotSet, pathHint, itemInHandCode,
                    returnValue);
            }
        }
        catch
        {
        }
    }

    /// <summary>Append one block_override_outcome row. Records the block class,
    /// side, whether the block entity was resolved and its class, the item
    /// code and the return value.</summary>
    public static void EmitBlockOverrideOutcome(
        long shipId, int targetX, int targetY, int targetZ,
        string blockClass, string side, bool beResolved,
        string beClassIfResolved, string? itemInHandCode,
        bool returnValue)
    {
        if (!IsActive) return;
        if (shipId != traceShipId) return;

        try
        {
            ICoreServerAPI api = serverApi;
            long now = api?.World.ElapsedMilliseconds ?? 0;
            if (DeadlineCrossedAndStopped(now)) return;

            lock (rowsLock)
            {
                if (BufferFull()) return;
                // beClassIfResolved is written even when beResolved is false, so readers should
                // check be_resolved before trusting that field.
                FormatBlockOverrideOutcome(now, shipId,
                    targetX, targetY, targetZ,
                    blockClass, side, beResolved,
                    beClassIfResolved, itemInHandCode,
                    returnValue);
            }
        }
        catch
        {
        }
    }

    // ----------------------------------------------------------- formatters

    /// <summary>Checks the auto-stop deadline and stops the trace if past it. Called
    /// from each Emit* method before taking the lock, so the deadline crossing is
    /// detected on every hook fire. Returns true if the trace was closed as a
    /// side effect.</summary>
    private static bool DeadlineCrossedAndStopped(long now)
    {
        // The comparison is strict: with stopAtTickMs 80500, an event at tick 80500 is still
        // recorded and one at 80501 stops the trace. A deadline of 0 never stops anything.
        if (stopAtTickMs > 0 && now > stopAtTickMs)
        {
            // The status string is dropped on this path, so the emit that triggered the flush does
            // not learn the file path or any write error.
            StopAndWriteInternal();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Must run under rowsLock, as it does in every Emit*, because it reads rows.Count and changes
    /// capWarningEmitted.
    /// </summary>
    private static bool BufferFull()
    {
        // Example: with MaxRows 1,000,000, the millionth row is still added, because the count is
        // 999,999 at the check. Every event after it is dropped until the buffer is cleared.
        if (rows.Count < MaxRows) return false;
        if (!capWarningEmitted)
        {
            capWarningEmitted = true;
            // The logger call is wrapped on its own, so a logging failure still lets the method
            // return true and drop the event. The {0} placeholder is filled with MaxRows.
            try { serverApi?.Logger?.Warning(
                "[Shipwright] trace-events buffer full at {0} rows; subsequent events dropped. " +
                "Switch to a shorter window or call /ra ship trace-events stop.",
                MaxRows); } catch { }
        }
        return true;
    }

    /// <summary>
    /// Every Format* method has one shape. It clears the scratch builder, writes the identity
    /// header, appends comma-prefixed fields in a fixed key order, closes the object and adds the
    /// string to rows. The caller must hold rowsLock. Because rows.Add is the last step, an
    /// exception while building, such as a null Vec3d, adds nothing.
    /// </summary>
    internal static void FormatRaycastHit(
        long now, long shipId, Vec3d hit, string blockCode,
        double distance, string rayFaces,
        Vec3d entityPos, float entityYaw,
        Vec3d dimCurrentPos, float dimCurrentPosYaw,
        float interpCurrentYaw, int interpQueueCount)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "raycast_hit", now);
        // dimension is the constant 1 in this and several other row types; it is not taken from an
        // argument.
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendDoubleField(sb, "hit_pos_x", hit.X);
        AppendDoubleField(sb, "hit_pos_y", hit.Y);
        AppendDoubleField(sb, "hit_pos_z", hit.Z);
        AppendStringField(sb, "block_code", blockCode);
        AppendDoubleField(sb, "distance", distance);
        AppendStringField(sb, "ray_faces", rayFaces);
        AppendDoubleField(sb, "client_entity_pos_x", entityPos.X);
        AppendDoubleField(sb, "client_entity_pos_y", entityPos.Y);
        AppendDoubleField(sb, "client_entity_pos_z", entityPos.Z);
        // The float yaw is widened to double before formatting, so the round-trip text shows the
        // float's exact binary value; for example, 0.1f prints as 0.10000000149011612.
        AppendDoubleField(sb, "client_entity_pos_yaw", entityYaw);
        AppendDoubleField(sb, "client_currentpos_x", dimCurrentPos.X);
        AppendDoubleField(sb, "client_currentpos_y", dimCurrentPos.Y);
        AppendDoubleField(sb, "client_currentpos_z", dimCurrentPos.Z);
        AppendDoubleField(sb, "client_currentpos_yaw", dimCurrentPosYaw);
        AppendDoubleField(sb, "client_interp_current_yaw", interpCurrentYaw);
        AppendIntField(sb, "client_interp_queue_count", interpQueueCount, isLast: true);
        // Closes the object that AppendIdentityHeader opened. The header writes the opening brace
        // and the first keys, which is why every field helper can start with a comma.
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatRaycastMiss(long now, Vec3d origin, Vec3d direction, double maxRange)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "raycast_miss", now);
        AppendDoubleField(sb, "ray_origin_x", origin.X);
        AppendDoubleField(sb, "ray_origin_y", origin.Y);
        AppendDoubleField(sb, "ray_origin_z", origin.Z);
        AppendDoubleField(sb, "ray_direction_x", direction.X);
        AppendDoubleField(sb, "ray_direction_y", direction.Y);
        AppendDoubleField(sb, "ray_direction_z", direction.Z);
        AppendDoubleField(sb, "max_range", maxRange, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatReachCheck(
        long now, long shipId,
        Vec3d player, Vec3d target,
        double measuredDistance, double allowedDistance, bool passed,
        Vec3d serverEntityPos, float serverEntityYaw,
        Vec3d serverDimCurrentPos, float serverDimCurrentPosYaw)
    {
        var sb = GetScratch();
        // The pass/fail verdict is carried only by event_type; the row has no separate passed
        // field.
        AppendIdentityHeader(sb, passed ? "reach_check_pass" : "reach_check_fail", now);
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendDoubleField(sb, "player_pos_x", player.X);
        AppendDoubleField(sb, "player_pos_y", player.Y);
        AppendDoubleField(sb, "player_pos_z", player.Z);
        AppendDoubleField(sb, "target_pos_x", target.X);
        AppendDoubleField(sb, "target_pos_y", target.Y);
        AppendDoubleField(sb, "target_pos_z", target.Z);
        AppendDoubleField(sb, "measured_distance", measuredDistance);
        AppendDoubleField(sb, "allowed_distance", allowedDistance);
        // Pose values here go under server_* keys, while FormatRaycastHit writes its pose under
        // client_* keys.
        AppendDoubleField(sb, "server_entity_pos_x", serverEntityPos.X);
        AppendDoubleField(sb, "server_entity_pos_y", serverEntityPos.Y);
        AppendDoubleField(sb, "server_entity_pos_z", serverEntityPos.Z);
        AppendDoubleField(sb, "server_entity_pos_yaw", serverEntityYaw);
        AppendDoubleField(sb, "server_currentpos_x", serverDimCurrentPos.X);
        AppendDoubleField(sb, "server_currentpos_y", serverDimCurrentPos.Y);
        AppendDoubleField(sb, "server_currentpos_z", serverDimCurrentPos.Z);
        AppendDoubleField(sb, "server_currentpos_yaw", serverDimCurrentPosYaw, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    /// <summary>
    /// Keys in this row carry no client_ or server_ prefix; the side field written first is what
    /// tells readers where the pose came from.
    /// </summary>
    internal static void FormatPoseSync(
        long now, string side, long shipId,
        Vec3d entityPos, float entityYaw,
        Vec3d dimCurrentPos, float dimCurrentPosYaw,
        float interpCurrentYaw, float interpTargetYaw, int interpQueueCount,
        long tickDtMs)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "pose_sync", now);
        AppendStringField(sb, "side", side);
        AppendLongField(sb, "ship_id", shipId);
        AppendDoubleField(sb, "entity_pos_x", entityPos.X);
        AppendDoubleField(sb, "entity_pos_y", entityPos.Y);
        AppendDoubleField(sb, "entity_pos_z", entityPos.Z);
        AppendDoubleField(sb, "entity_pos_yaw", entityYaw);
        AppendDoubleField(sb, "currentpos_x", dimCurrentPos.X);
        AppendDoubleField(sb, "currentpos_y", dimCurrentPos.Y);
        AppendDoubleField(sb, "currentpos_z", dimCurrentPos.Z);
        AppendDoubleField(sb, "currentpos_yaw", dimCurrentPosYaw);
        AppendDoubleField(sb, "interp_current_yaw", interpCurrentYaw);
        AppendDoubleField(sb, "interp_target_yaw", interpTargetYaw);
        AppendIntField(sb, "interp_queue_count", interpQueueCount);
        AppendLongField(sb, "tick_dt_ms", tickDtMs, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatBlockInteraction(
        long now, long shipId, int targetX, int targetY, int targetZ,
        string blockCode, string interactionType, bool started,
        Vec3d serverEntityPos, float serverEntityYaw,
        Vec3d serverDimCurrentPos, float serverDimCurrentPosYaw)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "block_interaction", now);
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "target_pos_x", targetX);
        AppendIntField(sb, "target_pos_y", targetY);
        AppendIntField(sb, "target_pos_z", targetZ);
        AppendStringField(sb, "block_code", blockCode);
        AppendStringField(sb, "interaction_type", interactionType);
        AppendBoolField(sb, "started", started);
        AppendDoubleField(sb, "server_entity_pos_x", serverEntityPos.X);
        AppendDoubleField(sb, "server_entity_pos_y", serverEntityPos.Y);
        AppendDoubleField(sb, "server_entity_pos_z", serverEntityPos.Z);
        AppendDoubleField(sb, "server_entity_pos_yaw", serverEntityYaw);
        AppendDoubleField(sb, "server_currentpos_x", serverDimCurrentPos.X);
        AppendDoubleField(sb, "server_currentpos_y", serverDimCurrentPos.Y);
        AppendDoubleField(sb, "server_currentpos_z", serverDimCurrentPos.Z);
        AppendDoubleField(sb, "server_currentpos_yaw", serverDimCurrentPosYaw, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatLurchMarker(long now, long shipId, int lurchId, string? note)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "lurch_marker", now);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "lurch_id", lurchId);
        // A null note becomes JSON null and an empty note becomes an empty string, so the two
        // cases stay distinguishable.
        if (note == null) AppendNullField(sb, "note", isLast: true);
        else AppendStringField(sb, "note", note, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatBlockPlaceAttempt(
        long now, long shipId, int targetX, int targetY, int targetZ,
        int didOffset, int onBlockFace, string onBlockFaceCode,
        double hitX, double hitY, double hitZ,
        double playerPosX, double playerPosY, double playerPosZ,
        double playerEyeX, double playerEyeY, double playerEyeZ,
        double shipEntityPosYaw, double shipDimCurrentPosYaw,
        string resolvedHCode, string resolvedVCode, string itemCode)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "block_place_attempt", now);
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "target_pos_x", targetX);
        AppendIntField(sb, "target_pos_y", targetY);
        AppendIntField(sb, "target_pos_z", targetZ);
        AppendIntField(sb, "did_offset", didOffset);
        AppendIntField(sb, "on_block_face", onBlockFace);
        AppendStringField(sb, "on_block_face_code", onBlockFaceCode);
        AppendDoubleField(sb, "hit_pos_x", hitX);
        AppendDoubleField(sb, "hit_pos_y", hitY);
        AppendDoubleField(sb, "hit_pos_z", hitZ);
        AppendDoubleField(sb, "player_pos_x", playerPosX);
        AppendDoubleField(sb, "player_pos_y", playerPosY);
        AppendDoubleField(sb, "player_pos_z", playerPosZ);
        AppendDoubleField(sb, "player_eye_pos_x", playerEyeX);
        AppendDoubleField(sb, "player_eye_pos_y", playerEyeY);
        AppendDoubleField(sb, "player_eye_pos_z", playerEyeZ);
        AppendDoubleField(sb, "ship_entity_pos_yaw", shipEntityPosYaw);
        AppendDoubleField(sb, "ship_dim_currentpos_yaw", shipDimCurrentPosYaw);
        AppendStringField(sb, "resolved_h_code", resolvedHCode);
        AppendStringField(sb, "resolved_v_code", resolvedVCode);
        AppendStringField(sb, "item_code", itemCode);
        // allowed and reason are not parameters here, so every place-attempt row records allowed
        // true and reason null.
        AppendBoolField(sb, "allowed", true);
        AppendNullField(sb, "reason", isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatBlockBreakAttempt(
        long now, long shipId, int targetX, int targetY, int targetZ,
        string blockCode, bool allowed, string? reason)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "block_break_attempt", now);
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "target_pos_x", targetX);
        AppendIntField(sb, "target_pos_y", targetY);
        AppendIntField(sb, "target_pos_z", targetZ);
        AppendStringField(sb, "block_code", blockCode);
        AppendBoolField(sb, "allowed", allowed);
        if (reason == null) AppendNullField(sb, "reason", isLast: true);
        else AppendStringField(sb, "reason", reason, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatHullImmutabilityBlock(
        long now, long shipId, int subDimId,
        int targetX, int targetY, int targetZ,
        double angularY, double verticalY,
        double horizontalX, double horizontalZ, double motionEpsilon,
        bool isDocked, string trippedAxis,
        string? playerUid, string? playerName)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "hull_immutability_block", now);
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "sub_dim_id", subDimId);
        AppendIntField(sb, "target_pos_x", targetX);
        AppendIntField(sb, "target_pos_y", targetY);
        AppendIntField(sb, "target_pos_z", targetZ);
        // is_hull_marked is written as the constant true.
        AppendBoolField(sb, "is_hull_marked", true);
        AppendDoubleField(sb, "ship_angular_velocity_y", angularY);
        AppendDoubleField(sb, "ship_vertical_delta_y", verticalY);
        AppendDoubleField(sb, "ship_horizontal_delta_x", horizontalX);
        AppendDoubleField(sb, "ship_horizontal_delta_z", horizontalZ);
        AppendDoubleField(sb, "motion_epsilon", motionEpsilon);
        AppendBoolField(sb, "is_docked", isDocked);
        AppendStringField(sb, "tripped_axis", trippedAxis);
        // playerUid and playerName may be null and are then written as JSON null. Names are
        // escaped, so quotes or control characters cannot break the row.
        AppendStringField(sb, "player_uid", playerUid);
        AppendStringField(sb, "player_name", playerName, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatOrphanShedNormal(
        long now, long shipId, int subDimId,
        Vec3i triggerLocal,
        int orphanCount, int solidCountBefore,
        IReadOnlyList<long> itemEntityIds,
        IReadOnlyList<Vec3d> itemSpawnPositions)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "orphan_shed", now);
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "sub_dim_id", subDimId);
        AppendIntField(sb, "trigger_break_local_x", triggerLocal.X);
        AppendIntField(sb, "trigger_break_local_y", triggerLocal.Y);
        AppendIntField(sb, "trigger_break_local_z", triggerLocal.Z);
        AppendIntField(sb, "orphan_count", orphanCount);
        AppendIntField(sb, "ship_solid_voxel_count_before", solidCountBefore);
        // Derived here rather than passed in. Example: 120 solid voxels before and 8 orphans give
        // ship_solid_voxel_count_after 112.
        AppendIntField(sb, "ship_solid_voxel_count_after", solidCountBefore - orphanCount);
        // false marks the completed arm. FormatOrphanShedAborted writes true under the same
        // event_type, so readers tell the two arms apart by this field.
        AppendBoolField(sb, "shed_aborted_full_hull", false);
        AppendLongArrayField(sb, "item_entity_ids", itemEntityIds);
        AppendVec3dArrayField(sb, "item_spawn_positions", itemSpawnPositions, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatOrphanShedAborted(
        long now, long shipId, int subDimId, Vec3i triggerLocal,
        int orphanCount, int solidCountBefore)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "orphan_shed", now);
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "sub_dim_id", subDimId);
        AppendIntField(sb, "trigger_break_local_x", triggerLocal.X);
        AppendIntField(sb, "trigger_break_local_y", triggerLocal.Y);
        AppendIntField(sb, "trigger_break_local_z", triggerLocal.Z);
        AppendIntField(sb, "orphan_count", orphanCount);
        AppendIntField(sb, "ship_solid_voxel_count_before", solidCountBefore);
        // The after-count equals the before-count because nothing was shed on this arm.
        AppendIntField(sb, "ship_solid_voxel_count_after", solidCountBefore);
        AppendBoolField(sb, "shed_aborted_full_hull", true);
        // Both arrays are written empty rather than left out, so aborted rows have the same keys
        // as completed ones.
        AppendEmptyArrayField(sb, "item_entity_ids");
        AppendEmptyArrayField(sb, "item_spawn_positions", isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatItemSpawnAnchor(
        long now, long shipId, int subDimId,
        double offsetX, double offsetY, double offsetZ,
        Vec3d worldPos,
        Vec3d shipEntityPos, float shipEntityYaw,
        Vec3d shipDimCurrentPos, float shipDimCurrentPosYaw,
        long spawnedEntityId)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "item_spawn_anchor", now);
        AppendLongField(sb, "ship_id", shipId);
        // This row uses the key subdim_id, while the other row types spell it sub_dim_id.
        AppendIntField(sb, "subdim_id", subDimId);
        // was_rewritten is the constant true.
        AppendBoolField(sb, "was_rewritten", true);
        AppendDoubleField(sb, "offset_pos_x", offsetX);
        AppendDoubleField(sb, "offset_pos_y", offsetY);
        AppendDoubleField(sb, "offset_pos_z", offsetZ);
        AppendDoubleField(sb, "world_pos_x", worldPos.X);
        AppendDoubleField(sb, "world_pos_y", worldPos.Y);
        AppendDoubleField(sb, "world_pos_z", worldPos.Z);
        AppendDoubleField(sb, "ship_entity_pos_x", shipEntityPos.X);
        AppendDoubleField(sb, "ship_entity_pos_y", shipEntityPos.Y);
        AppendDoubleField(sb, "ship_entity_pos_z", shipEntityPos.Z);
        AppendDoubleField(sb, "ship_entity_pos_yaw", shipEntityYaw);
        AppendDoubleField(sb, "ship_dim_currentpos_x", shipDimCurrentPos.X);
        AppendDoubleField(sb, "ship_dim_currentpos_y", shipDimCurrentPos.Y);
        AppendDoubleField(sb, "ship_dim_currentpos_z", shipDimCurrentPos.Z);
        AppendDoubleField(sb, "ship_dim_currentpos_yaw", shipDimCurrentPosYaw);
        // EmitItemSpawnAnchor passes -1L for this field.
        AppendLongField(sb, "spawned_entity_id", spawnedEntityId, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatGuiRangeCheck(
        long now, string dialogClass, long shipId,
        int rawBeX, int rawBeY, int rawBeZ,
        Vec3d rewrittenWorldPos, Vec3d playerEyePos,
        double measuredDistance, double pickingRangeThreshold,
        bool verdictInRange, bool vanillaSkipped)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "gui_range_check", now);
        AppendStringField(sb, "dialog_class", dialogClass);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "raw_be_pos_x", rawBeX);
        AppendIntField(sb, "raw_be_pos_y", rawBeY);
        AppendIntField(sb, "raw_be_pos_z", rawBeZ);
        AppendDoubleField(sb, "rewritten_world_pos_x", rewrittenWorldPos.X);
        AppendDoubleField(sb, "rewritten_world_pos_y", rewrittenWorldPos.Y);
        AppendDoubleField(sb, "rewritten_world_pos_z", rewrittenWorldPos.Z);
        // The player eye position is stored under the player_pos_* keys.
        AppendDoubleField(sb, "player_pos_x", playerEyePos.X);
        AppendDoubleField(sb, "player_pos_y", playerEyePos.Y);
        AppendDoubleField(sb, "player_pos_z", playerEyePos.Z);
        AppendDoubleField(sb, "measured_distance", measuredDistance);
        AppendDoubleField(sb, "picking_range_threshold", pickingRangeThreshold);
        AppendBoolField(sb, "verdict_in_range", verdictInRange);
        AppendBoolField(sb, "vanilla_skipped", vanillaSkipped, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatProjectileVsHullTest(
        long now, long projectileEntityId, string projectileClass,
        Vec3d projectilePos, Vec3d projectileVelocity,
        long shipId, bool didHitMiniDim,
        int hitBlockOffsetX, int hitBlockOffsetY, int hitBlockOffsetZ,
        Vec3d hitBlockWorldPos, string? hitBlockCode)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "projectile_vs_hull_test", now);
        AppendLongField(sb, "projectile_entity_id", projectileEntityId);
        AppendStringField(sb, "projectile_class", projectileClass);
        AppendDoubleField(sb, "projectile_pos_x", projectilePos.X);
        AppendDoubleField(sb, "projectile_pos_y", projectilePos.Y);
        AppendDoubleField(sb, "projectile_pos_z", projectilePos.Z);
        AppendDoubleField(sb, "projectile_velocity_x", projectileVelocity.X);
        AppendDoubleField(sb, "projectile_velocity_y", projectileVelocity.Y);
        AppendDoubleField(sb, "projectile_velocity_z", projectileVelocity.Z);
        AppendLongField(sb, "ship_id", shipId);
        AppendBoolField(sb, "did_hit_mini_dim", didHitMiniDim);
        // hitBlockWorldPos is read only in this branch, so a null Vec3d is tolerated on a miss.
        // Both branches write the same seven keys.
        if (didHitMiniDim)
        {
            AppendIntField(sb, "hit_block_offset_pos_x", hitBlockOffsetX);
            AppendIntField(sb, "hit_block_offset_pos_y", hitBlockOffsetY);
            AppendIntField(sb, "hit_block_offset_pos_z", hitBlockOffsetZ);
            AppendDoubleField(sb, "hit_block_world_pos_x", hitBlockWorldPos.X);
            AppendDoubleField(sb, "hit_block_world_pos_y", hitBlockWorldPos.Y);
            AppendDoubleField(sb, "hit_block_world_pos_z", hitBlockWorldPos.Z);
            AppendStringField(sb, "hit_block_code", hitBlockCode, isLast: true);
        }
        else
        {
            // Writing nulls instead of leaving keys out gives hit rows and miss rows the same key
            // set.
            AppendNullField(sb, "hit_block_offset_pos_x");
            AppendNullField(sb, "hit_block_offset_pos_y");
            AppendNullField(sb, "hit_block_offset_pos_z");
            AppendNullField(sb, "hit_block_world_pos_x");
            AppendNullField(sb, "hit_block_world_pos_y");
            AppendNullField(sb, "hit_block_world_pos_z");
            AppendNullField(sb, "hit_block_code", isLast: true);
        }
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatDoorStateChange(
        long now, long shipId, int subDimId,
        int doorPosX, int doorPosY, int doorPosZ,
        bool wasOpened, bool isOpenedNow, string doorKind,
        string? blockCode)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "door_state_change", now);
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "sub_dim_id", subDimId);
        AppendIntField(sb, "door_pos_x", doorPosX);
        AppendIntField(sb, "door_pos_y", doorPosY);
        AppendIntField(sb, "door_pos_z", doorPosZ);
        AppendBoolField(sb, "was_opened", wasOpened);
        AppendBoolField(sb, "is_opened_now", isOpenedNow);
        AppendStringField(sb, "door_kind", doorKind);
        // blockCode is nullable and is written as JSON null when absent.
        AppendStringField(sb, "block_code", blockCode, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    /// <summary>
    /// Copies the packet fields one-to-one in declaration order, keeping both the numeric and the
    /// code-string forms of the face and hand-interact values.
    /// </summary>
    internal static void FormatInteractionPacket(
        long now, long shipId,
        int targetX, int targetY, int targetZ,
        int useType, int mouseButton,
        int onBlockFace, string onBlockFaceCode,
        double hitX, double hitY, double hitZ,
        int enumHandInteract, string enumHandInteractCode,
        string? blockCodeAtTarget, string? itemInHandCode,
        double playerPosX, double playerPosY, double playerPosZ,
        double playerEyeX, double playerEyeY, double playerEyeZ,
        double shipEntityPosYaw, double shipDimCurrentPosYaw)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "interaction_packet", now);
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "target_pos_x", targetX);
        AppendIntField(sb, "target_pos_y", targetY);
        AppendIntField(sb, "target_pos_z", targetZ);
        AppendIntField(sb, "use_type", useType);
        AppendIntField(sb, "mouse_button", mouseButton);
        AppendIntField(sb, "on_block_face", onBlockFace);
        AppendStringField(sb, "on_block_face_code", onBlockFaceCode);
        AppendDoubleField(sb, "hit_pos_x", hitX);
        AppendDoubleField(sb, "hit_pos_y", hitY);
        AppendDoubleField(sb, "hit_pos_z", hitZ);
        AppendIntField(sb, "enum_hand_interact", enumHandInteract);
        AppendStringField(sb, "enum_hand_interact_code", enumHandInteractCode);
        AppendStringField(sb, "block_code_at_target", blockCodeAtTarget);
        AppendStringField(sb, "item_in_hand_code", itemInHandCode);
        AppendDoubleField(sb, "player_pos_x", playerPosX);
        AppendDoubleField(sb, "player_pos_y", playerPosY);
        AppendDoubleField(sb, "player_pos_z", playerPosZ);
        AppendDoubleField(sb, "player_eye_pos_x", playerEyeX);
        AppendDoubleField(sb, "player_eye_pos_y", playerEyeY);
        AppendDoubleField(sb, "player_eye_pos_z", playerEyeZ);
        AppendDoubleField(sb, "ship_entity_pos_yaw", shipEntityPosYaw);
        AppendDoubleField(sb, "ship_dim_currentpos_yaw", shipDimCurrentPosYaw, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    /// <summary>
    /// Same key names as FormatInteractionPacket for the shared fields, plus mode, did_offset and
    /// item_in_hand_class; it has no eye position.
    /// </summary>
    internal static void FormatPlacebreakPacket(
        long now, long shipId,
        int targetX, int targetY, int targetZ,
        int mode,
        int didOffset, int onBlockFace, string onBlockFaceCode,
        double hitX, double hitY, double hitZ,
        string? blockCodeAtTarget, string? itemInHandCode,
        string itemInHandClass,
        double playerPosX, double playerPosY, double playerPosZ,
        double shipEntityPosYaw, double shipDimCurrentPosYaw)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "placebreak_packet", now);
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "target_pos_x", targetX);
        AppendIntField(sb, "target_pos_y", targetY);
        AppendIntField(sb, "target_pos_z", targetZ);
        AppendIntField(sb, "mode", mode);
        AppendIntField(sb, "did_offset", didOffset);
        AppendIntField(sb, "on_block_face", onBlockFace);
        AppendStringField(sb, "on_block_face_code", onBlockFaceCode);
        AppendDoubleField(sb, "hit_pos_x", hitX);
        AppendDoubleField(sb, "hit_pos_y", hitY);
        AppendDoubleField(sb, "hit_pos_z", hitZ);
        AppendStringField(sb, "block_code_at_target", blockCodeAtTarget);
        AppendStringField(sb, "item_in_hand_code", itemInHandCode);
        AppendStringField(sb, "item_in_hand_class", itemInHandClass);
        AppendDoubleField(sb, "player_pos_x", playerPosX);
        AppendDoubleField(sb, "player_pos_y", playerPosY);
        AppendDoubleField(sb, "player_pos_z", playerPosZ);
        AppendDoubleField(sb, "ship_entity_pos_yaw", shipEntityPosYaw);
        AppendDoubleField(sb, "ship_dim_currentpos_yaw", shipDimCurrentPosYaw, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    /// <summary>
    /// The verdict is written as a plain boolean next to the same target and mode keys as the
    /// placebreak_packet row.
    /// </summary>
    internal static void FormatPlacebreakVerdict(
        long now, long shipId,
        int targetX, int targetY, int targetZ,
        int mode, bool verdict)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "placebreak_verdict", now);
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "target_pos_x", targetX);
        AppendIntField(sb, "target_pos_y", targetY);
        AppendIntField(sb, "target_pos_z", targetZ);
        AppendIntField(sb, "mode", mode);
        AppendBoolField(sb, "verdict", verdict, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatSpillAttempt(
        long now, long shipId,
        int targetX, int targetY, int targetZ,
        int secondX, int secondY, int secondZ,
        int posDimensionFlag,
        int onBlockFace, string onBlockFaceCode,
        bool ctrlKeyHeld,
        string contentCode, float currentLitres,
        string? blockCodeAtPos, string? blockCodeAtSecondPos,
        bool displacesLiquidsAtPos, bool returned,
        double playerPosX, double playerPosY, double playerPosZ,
        double shipEntityPosYaw, double shipDimCurrentPosYaw)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "spill_attempt", now);
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "target_pos_x", targetX);
        AppendIntField(sb, "target_pos_y", targetY);
        AppendIntField(sb, "target_pos_z", targetZ);
        AppendIntField(sb, "second_pos_x", secondX);
        AppendIntField(sb, "second_pos_y", secondY);
        AppendIntField(sb, "second_pos_z", secondZ);
        AppendIntField(sb, "pos_dimension_flag", posDimensionFlag);
        AppendIntField(sb, "on_block_face", onBlockFace);
        AppendStringField(sb, "on_block_face_code", onBlockFaceCode);
        AppendBoolField(sb, "ctrl_key_held", ctrlKeyHeld);
        AppendStringField(sb, "content_code", contentCode);
        // The float litre value is widened to double, so fractional amounts show their full binary
        // expansion.
        AppendDoubleField(sb, "current_litres", currentLitres);
        AppendStringField(sb, "block_code_at_pos", blockCodeAtPos);
        AppendStringField(sb, "block_code_at_second_pos", blockCodeAtSecondPos);
        AppendBoolField(sb, "displaces_liquids_at_pos", displacesLiquidsAtPos);
        AppendBoolField(sb, "returned", returned);
        AppendDoubleField(sb, "player_pos_x", playerPosX);
        AppendDoubleField(sb, "player_pos_y", playerPosY);
        AppendDoubleField(sb, "player_pos_z", playerPosZ);
        AppendDoubleField(sb, "ship_entity_pos_yaw", shipEntityPosYaw);
        AppendDoubleField(sb, "ship_dim_currentpos_yaw", shipDimCurrentPosYaw, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatBeInteractOutcome(
        long now, long shipId,
        int targetX, int targetY, int targetZ,
        string beClass, string side,
        double rawHitX, double rawHitY, double rawHitZ,
        double rotatedHitX, double rotatedHitZ,
        float meshAngle,
        string storagePropsLayout,
        int computedSlotIndex,
        bool chosenSlotEmpty,
        int firstNonEmptySlotIndex,
        int inventoryNonEmptyCount,
        int inventoryTotalSlots,
        bool isUsingSlotSet,
        string pathHint,
        string? itemInHandCode,
        bool returnValue)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "be_interact_outcome", now);
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "target_pos_x", targetX);
        AppendIntField(sb, "target_pos_y", targetY);
        AppendIntField(sb, "target_pos_z", targetZ);
        AppendStringField(sb, "be_class", beClass);
        AppendStringField(sb, "side", side);
        AppendDoubleField(sb, "raw_hit_x", rawHitX);
        AppendDoubleField(sb, "raw_hit_y", rawHitY);
        AppendDoubleField(sb, "raw_hit_z", rawHitZ);
        AppendDoubleField(sb, "rotated_hit_x", rotatedHitX);
        AppendDoubleField(sb, "rotated_hit_z", rotatedHitZ);
        // meshAngle is a float widened to double and stored under mesh_angle_rad; no unit
        // conversion is applied here.
        AppendDoubleField(sb, "mesh_angle_rad", meshAngle);
        AppendStringField(sb, "storage_props_layout", storagePropsLayout);
        AppendIntField(sb, "computed_slot_index", computedSlotIndex);
        AppendBoolField(sb, "chosen_slot_empty", chosenSlotEmpty);
        AppendIntField(sb, "first_non_empty_slot_index", firstNonEmptySlotIndex);
        AppendIntField(sb, "inventory_non_empty_count", inventoryNonEmptyCount);
        AppendIntField(sb, "inventory_total_slots", inventoryTotalSlots);
        AppendBoolField(sb, "is_using_slot_set", isUsingSlotSet);
        AppendStringField(sb, "path_hint", pathHint);
        AppendStringField(sb, "item_in_hand_code", itemInHandCode);
        AppendBoolField(sb, "return_value", returnValue, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    internal static void FormatBlockOverrideOutcome(
        long now, long shipId,
        int targetX, int targetY, int targetZ,
        string blockClass, string side, bool beResolved,
        string beClassIfResolved, string? itemInHandCode,
        bool returnValue)
    {
        var sb = GetScratch();
        AppendIdentityHeader(sb, "block_override_outcome", now);
        AppendIntField(sb, "dimension", 1);
        AppendLongField(sb, "ship_id", shipId);
        AppendIntField(sb, "target_pos_x", targetX);
        AppendIntField(sb, "target_pos_y", targetY);
        AppendIntField(sb, "target_pos_z", targetZ);
        AppendStringField(sb, "block_class", blockClass);
        AppendStringField(sb, "side", side);
        AppendBoolField(sb, "be_resolved", beResolved);
        // be_class_if_resolved is written as given; a null value becomes JSON null.
        AppendStringField(sb, "be_class_if_resolved", beClassIfResolved);
        AppendStringField(sb, "item_in_hand_code", itemInHandCode);
        AppendBoolField(sb, "return_value", returnValue, isLast: true);
        sb.Append('}');
        rows.Add(sb.ToString());
    }

    // ------------------------------------------------------------ JSON helpers

    private static void AppendIdentityHeader(StringBuilder sb, string eventType, long now)
    {
        // Opens the object and writes the fixed header fields in a set order; the calling Format*
        // closes it with a brace. It reads sessionId and startTickMs, which is another reason it
        // must run under rowsLock.
        sb.Append('{');
        // The D format gives the hyphenated 36-character GUID text.
        sb.Append("\"session_id\":\"").Append(sessionId.ToString("D")).Append('"');
        sb.Append(",\"schema_version\":").Append(SchemaVersion);
        // source is the constant interaction in every row that this class writes.
        sb.Append(",\"source\":\"interaction\"");
        // Example: startTickMs 50000 and now 52350 give elapsed_ms 2350 and server_tick_ms 52350.
        sb.Append(",\"elapsed_ms\":").Append(now - startTickMs);
        sb.Append(",\"server_tick_ms\":").Append(now);
        // Reads ClientRenderFrameCounter.Counter at formatting time and writes it as a bare
        // number.
        sb.Append(",\"render_frame_id\":").Append(ClientRenderFrameCounter.Counter);
        sb.Append(",\"event_type\":\"").Append(eventType).Append('"');
    }

    /// <summary>
    /// Every field helper begins with a comma because the header always writes fields first.
    /// Integer values go through StringBuilder.Append and appear as bare numbers.
    /// </summary>
    private static void AppendIntField(StringBuilder sb, string name, int value, bool isLast = false)
    {
        sb.Append(',').Append('"').Append(name).Append("\":").Append(value);
    }

    private static void AppendLongField(StringBuilder sb, string name, long value, bool isLast = false)
    {
        sb.Append(',').Append('"').Append(name).Append("\":").Append(value);
    }

    /// <summary>
    /// NaN and infinities become JSON null, since JSON has no literal for them. Finite values use
    /// the round-trip R format with the invariant culture, so the decimal separator is always a dot
    /// and the text parses back to the same double.
    /// </summary>
    private static void AppendDoubleField(StringBuilder sb, string name, double value, bool isLast = false)
    {
        sb.Append(',').Append('"').Append(name).Append("\":");
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            sb.Append("null");
            return;
        }
        sb.Append(value.ToString("R", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// null becomes JSON null; any other value is quoted and escaped by AppendEscapedString. Keys
    /// are not escaped, so they must be plain literals, as in every caller here.
    /// </summary>
    private static void AppendStringField(StringBuilder sb, string name, string? value, bool isLast = false)
    {
        sb.Append(',').Append('"').Append(name).Append("\":");
        if (value == null)
        {
            sb.Append("null");
            return;
        }
        sb.Append('"');
        AppendEscapedString(sb, value);
        sb.Append('"');
    }

    /// <summary>
    /// Writes the lowercase JSON literals; bool.ToString would give True and False, which JSON
    /// parsers reject.
    /// </summary>
    private static void AppendBoolField(StringBuilder sb, string name, bool value, bool isLast = false)
    {
        sb.Append(',').Append('"').Append(name).Append("\":").Append(value ? "true" : "false");
    }

    private static void AppendNullField(StringBuilder sb, string name, bool isLast = false)
    {
        sb.Append(',').Append('"').Append(name).Append("\":null");
    }

    /// <summary>
    /// An empty list yields []. A null list throws on Count, and the surrounding Emit* catch then
    /// drops the row.
    /// </summary>
    private static void AppendLongArrayField(StringBuilder sb, string name, IReadOnlyList<long> values, bool isLast = false)
    {
        sb.Append(',').Append('"').Append(name).Append("\":[");
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(values[i]);
        }
        sb.Append(']');
    }

    /// <summary>
    /// Each vector becomes a nested three-number array; for example, (1.5, 64, -3) gives
    /// [1.5,64,-3], and an empty list gives [].
    /// </summary>
    private static void AppendVec3dArrayField(StringBuilder sb, string name, IReadOnlyList<Vec3d> values, bool isLast = false)
    {
        sb.Append(',').Append('"').Append(name).Append("\":[");
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var v = values[i];
            sb.Append('[');
            AppendDoubleNumber(sb, v.X); sb.Append(',');
            AppendDoubleNumber(sb, v.Y); sb.Append(',');
            AppendDoubleNumber(sb, v.Z);
            sb.Append(']');
        }
        sb.Append(']');
    }

    private static void AppendEmptyArrayField(StringBuilder sb, string name, bool isLast = false)
    {
        sb.Append(',').Append('"').Append(name).Append("\":[]");
    }

    /// <summary>
    /// Same number rules as AppendDoubleField but with no key, for values inside arrays.
    /// </summary>
    private static void AppendDoubleNumber(StringBuilder sb, double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) { sb.Append("null"); return; }
        sb.Append(value.ToString("R", CultureInfo.InvariantCulture));
    }

    private static void AppendEscapedString(StringBuilder sb, string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            switch (c)
            {
                case '"':  sb.Append('\\').Append('"'); break;
                case '\\': sb.Append('\\').Append('\\'); break;
                // Escaping line feed and carriage return keeps every row on one physical line,
                // which the JSONL file layout depends on.
                case '\n': sb.Append('\\').Append('n'); break;
                case '\r': sb.Append('\\').Append('r'); break;
                case '\t': sb.Append('\\').Append('t'); break;
                case '\b': sb.Append('\\').Append('b'); break;
                case '\f': sb.Append('\\').Append('f'); break;
                default:
                    if (c < 0x20)
                    {
                        sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
    }

    // -------------------------------------------------------- hull tripped-axis helpers

    /// <summary>Classifies which hull-immutability axis tripped the gate. Returns
    /// one of "angular_y", "vertical_y", "horizontal_x", "horizontal_z", "multiple",
    /// or "none". An axis counts as tripped when its absolute value exceeds
    /// epsilon; "multiple" indicates more than one axis tripped at once.</summary>
    internal static string ComputeTrippedAxis(
        double angularY, double verticalY,
        double horizontalX, double horizontalZ, double epsilon)
    {
        // The comparisons are strict: a value exactly equal to epsilon does not trip, and a NaN
        // value never trips because the comparison is false.
        bool aTrip = Math.Abs(angularY) > epsilon;
        bool vTrip = Math.Abs(verticalY) > epsilon;
        bool hxTrip = Math.Abs(horizontalX) > epsilon;
        bool hzTrip = Math.Abs(horizontalZ) > epsilon;
        // Example: with epsilon 0.01, angularY 0.02, verticalY -0.05 and both horizontals 0, count
        // is 2 and the result is multiple.
        int count = (aTrip ? 1 : 0) + (vTrip ? 1 : 0) + (hxTrip ? 1 : 0) + (hzTrip ? 1 : 0);
        if (count == 0) return "none";
        if (count > 1) return "multiple";
        // Only reached with exactly one trip, so the first true flag below is the only one and the
        // order of checks does not change the result.
        if (aTrip) return "angular_y";
        if (vTrip) return "vertical_y";
        if (hxTrip) return "horizontal_x";
        return "horizontal_z";
    }
}
