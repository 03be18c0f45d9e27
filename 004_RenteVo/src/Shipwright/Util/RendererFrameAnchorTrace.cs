using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util;

/// <summary>
/// Per-frame diagnostic trace for renderer-side block-entity position
/// observation. Rows are buffered in memory between <see cref="Start"/>
/// and <see cref="StopAndWrite"/> and then written to a CSV file.
/// Default-OFF; not persisted with the world; reset on game restart.
///
/// <para>
/// <b>Sampling cadence:</b> per (source|renderer-class, be_id) key, emit at
/// most one row per sample window. The window is derived from the rate
/// knob passed to Start (clamped to 1–30 Hz).
/// </para>
/// <para>
/// <b>Schema v6 columns:</b> <c>custom_transform_set</c> (0/1) and
/// <c>scale_x_observed</c> (empty when unavailable) are filled only by
/// <see cref="EmitAnimationAnchor"/>; rows from other sources carry the
/// sentinels 0 and empty.
/// </para>
/// </summary>
public static class RendererFrameAnchorTrace
{
    /// <summary>
    /// CSV schema-version stamp written into every row.
    /// </summary>
    public const int SchemaVersion = 6;

    // The trace is only active between Start() and Stop() calls; emit
    // calls from the render-path Harmony prefixes/postfixes check this
    // first (cheap bool read) and bail out immediately when the trace
    // isn't running.
    public static bool IsActive { get; private set; } = false;

    // Filter targets set by Start. AppendRow drops rows whose ship id
    // differs from the traced ship.
    private static long tracePlayerId = -1;
    private static long traceShipId = -1;

    // Per-key last-emit time in ms. First capture always emits;
    // subsequent captures of the same key only emit once the sample
    // window has elapsed.
    private static readonly List<Row> rows = new List<Row>();
    private static readonly object bufferLock = new object();
    /// <summary>
    /// Keyed by "source|rendererClass" plus be_id, so the same block entity seen from two sources
    /// or renderer classes is sampled independently.
    /// </summary>
    private static readonly Dictionary<(string ClassKey, long BeId), long> lastEmitMs =
        new Dictionary<(string, long), long>();

    private static ICoreClientAPI capi;
    private static Guid sessionId;
    private static long startTickMs;
    private static long stopAtTickMs;
    private static string traceLabel = "";
    private static int sampleWindowMs = 1000;
    private static string rendererClassFilter;   // null = no class filter
    private static bool overflowWarned;

    /// <summary>
    /// Begin a trace window. Idempotent — calling while already active
    /// auto-flushes the prior window before re-arming so a follow-up
    /// Start doesn't lose the prior data.
    /// </summary>
    /// <param name="api">Client API for tick time access.</param>
    /// <param name="playerId">Filter target.</param>
    /// <param name="shipId">Filter target.</param>
    /// <param name="durationSeconds">Auto-stop timer; ≤0 = indefinite.</param>
    /// <param name="rateHz">Sample-window override (1–30 Hz). Excludes
    /// captures within the same (class, be_id) key that fall inside the
    /// last sample window.</param>
    /// <param name="rendererClassFilterOrNull">Optional substring filter.
    /// Null/empty = all renderer classes.</param>
    /// <param name="label">Optional free-text annotation.</param>
    public static string Start(
        ICoreClientAPI api,
        long playerId,
        long shipId,
        double durationSeconds,
        double rateHz,
        string rendererClassFilterOrNull,
        string label = "")
    {
        string flushNote = "";
        // Flushing first writes the old rows under the old player, ship and label, before the
        // fields below are overwritten for the new window.
        if (IsActive)
        {
            string flushResult = StopAndWriteInternal();
            flushNote = $" (auto-flushed prior trace to {flushResult})";
        }

        capi = api;
        sessionId = Guid.NewGuid();
        tracePlayerId = playerId;
        traceShipId = shipId;
        traceLabel = label ?? "";
        rendererClassFilter = string.IsNullOrEmpty(rendererClassFilterOrNull)
            ? null
            : rendererClassFilterOrNull;

        // Zero, negative and NaN rates do not all land here: a NaN rate fails both comparisons and
        // passes through unchanged.
        if (rateHz <= 0d) rateHz = 1d;
        if (rateHz > 30d) rateHz = 30d;
        // Example: 30 Hz gives round(33.3) = 33 ms and 1 Hz gives 1000 ms; the Math.Max keeps the
        // window at least 1 ms.
        sampleWindowMs = Math.Max(1, (int)Math.Round(1000d / rateHz));

        startTickMs = api.World.ElapsedMilliseconds;
        // Example: a start at 5000 ms with 2.5 s gives a stop time of 7500 ms; 0 means the
        // auto-stop check in AppendRow never fires.
        stopAtTickMs = durationSeconds > 0
            ? startTickMs + (long)(durationSeconds * 1000)
            : 0;

        // Both collections are cleared under the lock so an emit running on another thread never
        // sees half-reset state.
        lock (bufferLock)
        {
            rows.Clear();
            lastEmitMs.Clear();
        }

        overflowWarned = false;
        // Set last, after every filter field and the window are ready, so emits that pass the
        // IsActive check see a complete configuration.
        IsActive = true;

        string durText = durationSeconds > 0
            ? $"{durationSeconds:F1}s"
            : "no auto-stop";
        string classText = rendererClassFilter == null
            ? "(all renderer classes)"
            : $"(renderer-class contains '{rendererClassFilter}')";
        return
            $"Started renderanchor trace for player {playerId}, ship {shipId}, " +
            $"duration {durText}, rate {rateHz:F1} Hz {classText}" +
            (string.IsNullOrEmpty(traceLabel) ? "" : $", label '{traceLabel}'") +
            $" [session {sessionId:N} schema v{SchemaVersion}].{flushNote}";
    }

    public static string StopAndWrite()
    {
        if (!IsActive)
            return "No renderanchor trace is active.";
        return StopAndWriteInternal();
    }

    // ---- Public emit API ----------------------------------------------

    /// <summary>
    /// Emit a single renderer-side capture point (source="renderanchor").
    /// <paramref name="wasRewritten"/> records whether the rewrite path
    /// produced a different world position than the un-rewritten raw value.
    /// All optional floor-branch, ship-position, smoothing and dimension
    /// columns default to empty (NaN) in the CSV; <paramref name="pathTaken"/>
    /// defaults to <c>miss</c>. The schema v6 columns are written as
    /// sentinels.
    /// </summary>
    public static void EmitFrameAnchor(
        string rendererClass,
        long beId,
        BlockPos beOffsetPos,
        BlockPos beWorldPos,
        bool wasRewritten,
        double cameraDistance,
        long shipId,
        long renderFrameId,
        string pathTaken = "miss",
        double shipPosY = double.NaN,
        double smoothingOffsetY = double.NaN,
        double preFloorWorldY = double.NaN,
        double chunkAnchorY = double.NaN,
        double shipPosX = double.NaN,
        double shipPosZ = double.NaN,
        double smoothingOffsetX = double.NaN,
        double smoothingOffsetZ = double.NaN,
        double preFloorWorldX = double.NaN,
        double preFloorWorldZ = double.NaN,
        double dimCurrentPosX = double.NaN,
        double dimCurrentPosY = double.NaN,
        double dimCurrentPosZ = double.NaN)
    {
        if (!IsActive) return;

        AppendRow(
            source: "renderanchor",
            rendererClass: rendererClass, beId: beId,
            beOffsetPos: beOffsetPos, beWorldPos: beWorldPos,
            wasRewritten: wasRewritten, cameraDistance: cameraDistance,
            shipId: shipId, renderFrameId: renderFrameId,
            shipYaw: float.NaN, yawOff: float.NaN, yawDeg: float.NaN,
            pathTaken: pathTaken,
            shipPosY: shipPosY, smoothingOffsetY: smoothingOffsetY,
            preFloorWorldY: preFloorWorldY,
            chunkAnchorY: chunkAnchorY,
            shipPosX: shipPosX,
            shipPosZ: shipPosZ,
            smoothingOffsetX: smoothingOffsetX,
            smoothingOffsetZ: smoothingOffsetZ,
            preFloorWorldX: preFloorWorldX,
            preFloorWorldZ: preFloorWorldZ,
            dimCurrentPosX: dimCurrentPosX,
            dimCurrentPosY: dimCurrentPosY,
            dimCurrentPosZ: dimCurrentPosZ,
            customTransformSet: false,
            scaleXObserved: float.NaN);
    }

    /// <summary>
    /// Emit an animation-anchor-side capture (source="animationanchor").
    /// Carries the ship yaw values plus the schema v6 columns
    /// <paramref name="customTransformSet"/> and <paramref name="scaleXObserved"/>;
    /// path_taken is written as <c>n/a</c> and the position columns are empty.
    /// </summary>
    public static void EmitAnimationAnchor(
        string rendererClass,
        long beId,
        BlockPos beOffsetPos,
        BlockPos beWorldPos,
        bool wasRewritten,
        double cameraDistance,
        long shipId,
        long renderFrameId,
        float shipYaw, float yawOff, float yawDeg,
        bool customTransformSet = false,
        float scaleXObserved = float.NaN)
    {
        if (!IsActive) return;

        // This hook has no floor-branch, ship-position or dimension values
        // at hand; pass NaN sentinels for those columns.
        AppendRow(
            source: "animationanchor",
            rendererClass: rendererClass, beId: beId,
            beOffsetPos: beOffsetPos, beWorldPos: beWorldPos,
            wasRewritten: wasRewritten, cameraDistance: cameraDistance,
            shipId: shipId, renderFrameId: renderFrameId,
            shipYaw: shipYaw, yawOff: yawOff, yawDeg: yawDeg,
            pathTaken: "n/a",
            shipPosY: double.NaN,
            smoothingOffsetY: double.NaN,
            preFloorWorldY: double.NaN,
            chunkAnchorY: double.NaN,
            shipPosX: double.NaN,
            shipPosZ: double.NaN,
            smoothingOffsetX: double.NaN,
            smoothingOffsetZ: double.NaN,
            preFloorWorldX: double.NaN,
            preFloorWorldZ: double.NaN,
            dimCurrentPosX: double.NaN,
            dimCurrentPosY: double.NaN,
            dimCurrentPosZ: double.NaN,
            customTransformSet: customTransformSet,
            scaleXObserved: scaleXObserved);
    }

    /// <summary>
    /// Emit a fixture-anchor capture (source="fixtureanchor"). The anchor
    /// cell is written as the offset position, the floored resolved world
    /// position as the world position, and the unfloored resolved world
    /// coordinates as the pre-floor columns. yaw_deg holds the difference
    /// between smoothed and inherited yaw in degrees.
    /// </summary>
    public static void EmitFixtureAnchor(
        string rendererClass,
        BlockPos anchorCell,
        Vec3d resolvedWorld,
        string pathTaken,
        bool usedSmoothing,
        long shipId,
        long renderFrameId,
        float inheritedYaw,
        float smoothedYaw,
        double shipPosX,
        double shipPosY,
        double shipPosZ,
        double dimCurrentPosX,
        double dimCurrentPosY,
        double dimCurrentPosZ,
        double smoothingOffsetX,
        double smoothingOffsetY,
        double smoothingOffsetZ)
    {
        if (!IsActive) return;
        // be_id is a spatial hash of the anchor cell.
        long be_id = (anchorCell.X * 73856093L)
                     ^ (anchorCell.Y * 19349663L)
                     ^ (anchorCell.Z * 83492791L);
        // A NaN smoothed yaw gives an empty yaw_deg. Example: smoothed 0.1 rad and inherited 0.0
        // rad give about 5.7296 degrees.
        float yawDeltaDeg = float.IsNaN(smoothedYaw)
            ? float.NaN
            : (smoothedYaw - inheritedYaw) * (180f / (float)Math.PI);

        AppendRow(
            source: "fixtureanchor",
            rendererClass: rendererClass, beId: be_id,
            beOffsetPos: anchorCell,
            beWorldPos: new BlockPos(
                (int)Math.Floor(resolvedWorld.X),
                (int)Math.Floor(resolvedWorld.Y),
                (int)Math.Floor(resolvedWorld.Z),
                anchorCell.dimension),
            wasRewritten: usedSmoothing,
            cameraDistance: double.NaN,
            shipId: shipId, renderFrameId: renderFrameId,
            shipYaw: inheritedYaw, yawOff: smoothedYaw, yawDeg: yawDeltaDeg,
            pathTaken: pathTaken,
            shipPosY: shipPosY,
            smoothingOffsetY: smoothingOffsetY,
            preFloorWorldY: resolvedWorld.Y,
            chunkAnchorY: dimCurrentPosY,
            shipPosX: shipPosX,
            shipPosZ: shipPosZ,
            smoothingOffsetX: smoothingOffsetX,
            smoothingOffsetZ: smoothingOffsetZ,
            preFloorWorldX: resolvedWorld.X,
            preFloorWorldZ: resolvedWorld.Z,
            dimCurrentPosX: dimCurrentPosX,
            dimCurrentPosY: dimCurrentPosY,
            dimCurrentPosZ: dimCurrentPosZ);
    }

    /// <summary>
    /// Snapshot the in-memory buffer, write all rows to a CSV, and
    /// flip <see cref="IsActive"/> false.
    /// </summary>
    private static string StopAndWriteInternal()
    {
        if (!IsActive)
            return "(not active)";

        // Cleared before writing so emits arriving during the file write return early instead of
        // adding rows to the buffer being flushed.
        IsActive = false;

        ICoreClientAPI api = capi;
        if (api == null)
        {
            lock (bufferLock) rows.Clear();
            return "Trace state corrupted (no client API ref); buffer cleared.";
        }

        string dir = api.GetOrCreateDataPath(
            Path.Combine("ModData", "rentevo", "traces"));
        // Local time with second resolution: two flushes in the same second with the same label
        // produce the same name, and the later file overwrites the earlier one.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string suffix = string.IsNullOrEmpty(traceLabel) ? "" : $"-{traceLabel}";
        string filename =
            $"renderanchor-trace-p{tracePlayerId}-s{traceShipId}-{stamp}{suffix}.csv";
        string fullPath = Path.Combine(dir, filename);

        Row[] snapshot;
        // Taking a snapshot and clearing it under the lock keeps the file write, which can be
        // slow, outside the lock.
        lock (bufferLock)
        {
            snapshot = rows.ToArray();
            rows.Clear();
            lastEmitMs.Clear();
        }

        int rowCount = snapshot.Length;

        try
        {
            using (var sw = new StreamWriter(fullPath, false, Encoding.UTF8))
            {
                WriteHeader(sw);
                foreach (var r in snapshot)
                {
                    WriteRow(sw, sessionId, r);
                }
            }
        }
        catch (Exception ex)
        {
            return $"Renderanchor trace write failed: {ex.GetType().Name}: {ex.Message}";
        }

        return $"Wrote {rowCount} renderanchor rows to {fullPath}";
    }

    // ---- Read-only inspection for sanity checks ------------------------

    public static (long playerId, long shipId) ActiveTarget
        => IsActive ? (tracePlayerId, traceShipId) : (-1L, -1L);

    public static int RowCount
    {
        get
        {
            lock (bufferLock) return rows.Count;
        }
    }

    public static int ActiveSampleWindowMs
        => IsActive ? sampleWindowMs : 0;

    // ---- Internals ---------------------------------------------------

    // Buffer cap. Once reached, further rows are dropped and a single
    // stderr warning is written.
    public const int MaxRows = 60000;

    private static void AppendRow(
        string source,
        string rendererClass,
        long beId,
        BlockPos beOffsetPos,
        BlockPos beWorldPos,
        bool wasRewritten,
        double cameraDistance,
        long shipId,
        long renderFrameId,
        float shipYaw, float yawOff, float yawDeg,
        string pathTaken,
        double shipPosY,
        double smoothingOffsetY,
        double preFloorWorldY,
        double chunkAnchorY,
        double shipPosX = double.NaN,
        double shipPosZ = double.NaN,
        double smoothingOffsetX = double.NaN,
        double smoothingOffsetZ = double.NaN,
        double preFloorWorldX = double.NaN,
        double preFloorWorldZ = double.NaN,
        double dimCurrentPosX = double.NaN,
        double dimCurrentPosY = double.NaN,
        double dimCurrentPosZ = double.NaN,
        bool customTransformSet = false,
        float scaleXObserved = float.NaN)
    {
        try
        {
            // Auto-stop once the trace duration has elapsed.
            if (capi != null && stopAtTickMs > 0 &&
                capi.World.ElapsedMilliseconds > stopAtTickMs)
            {
                // This writes the file from inside the emit call, so the render thread that
                // reaches the deadline pays for the disk write.
                StopAndWriteInternal();
                return;
            }

            // Ship-id filter gate: rows from other ships are dropped.
            if (shipId != traceShipId) return;

            if (rendererClassFilter != null &&
                rendererClass.IndexOf(rendererClassFilter,
                    StringComparison.OrdinalIgnoreCase) < 0) return;

            // Both RealTimeMs and ServerTickMs get this one client elapsed time, so the two
            // columns are always equal.
            long now = capi?.World.ElapsedMilliseconds ?? 0;
            // The dictionary is read and written here outside bufferLock, which guards only the
            // rows list and the clears in Start and StopAndWriteInternal.
            var key = ($"{source}|{rendererClass}", beId);
            // A stored time of 0 reads as "never emitted", so a capture at elapsed time 0 does not
            // start a window and the next capture of that key always emits.
            long lastMs = lastEmitMs.TryGetValue(key, out var prev) ? prev : 0;
            // Example: at 20 Hz the window is 50 ms, so with a last emit at 1000 ms, captures at
            // 1010 and 1049 are dropped and one at 1050 emits.
            if (lastMs != 0 && (now - lastMs) < sampleWindowMs)
                return;

            // The stamp is written before the buffer-cap check, so keys keep advancing their
            // window even while rows are being dropped at the cap.
            lastEmitMs[key] = now;

            lock (bufferLock)
            {
                // Once the cap is hit nothing more is added until the buffer is cleared; the
                // warning is printed once per Start.
                if (rows.Count >= MaxRows)
                {
                    if (!overflowWarned)
                    {
                        overflowWarned = true;
                        Console.Error.WriteLine(
                            $"[rentevo] RendererFrameAnchorTrace " +
                            $"buffer reached {MaxRows} rows; subsequent rows " +
                            $"dropped. Switch to a shorter window or higher " +
                            $"--rate knob and rerun.");
                    }
                    return;
                }

                rows.Add(new Row
                {
                    RealTimeMs = now,
                    ServerTickMs = now,
                    RenderFrameId = renderFrameId,
                    ShipId = shipId,
                    PlayerId = tracePlayerId,
                    Source = source,
                    RendererClass = rendererClass,
                    BeId = beId,
                    BeOffsetX = beOffsetPos.X,
                    BeOffsetY = beOffsetPos.InternalY,
                    BeOffsetZ = beOffsetPos.Z,
                    BeWorldX = beWorldPos.X,
                    BeWorldY = beWorldPos.InternalY,
                    BeWorldZ = beWorldPos.Z,
                    WasRewritten = wasRewritten,
                    CameraDistance = cameraDistance,
                    ShipYaw = shipYaw,
                    YawOff = yawOff,
                    YawDeg = yawDeg,
                    PathTaken = pathTaken,
                    ShipPosY = shipPosY,
                    SmoothingOffsetY = smoothingOffsetY,
                    PreFloorWorldY = preFloorWorldY,
                    ChunkAnchorY = chunkAnchorY,
                    ShipPosX = shipPosX,
                    ShipPosZ = shipPosZ,
                    SmoothingOffsetX = smoothingOffsetX,
                    SmoothingOffsetZ = smoothingOffsetZ,
                    PreFloorWorldX = preFloorWorldX,
                    PreFloorWorldZ = preFloorWorldZ,
                    DimCurrentPosX = dimCurrentPosX,
                    DimCurrentPosY = dimCurrentPosY,
                    DimCurrentPosZ = dimCurrentPosZ,
                    CustomTransformSet = customTransformSet,
                    ScaleXObserved = scaleXObserved,
                });
            }
        }
        catch
        {
            // Diagnostic failure is non-fatal.
        }
    }

    private static void WriteHeader(StreamWriter sw)
    {
        // Schema v6 column list; the last two columns were added in v6.
        sw.WriteLine(
            "session_id,schema_version,source,elapsed_ms," +
            "server_tick_ms,render_frame_id,ship_id,player_id," +
            "renderer_class,be_id,be_offset_x,be_offset_y,be_offset_z," +
            "be_world_x,be_world_y,be_world_z,was_rewritten," +
            "camera_distance,ship_yaw,yaw_off,yaw_deg," +
            "path_taken,ship_pos_y,smoothing_offset_y,pre_floor_world_y," +
            "chunk_anchor_y,ship_pos_x,ship_pos_z,smoothing_offset_x," +
            "smoothing_offset_z,pre_floor_world_x,pre_floor_world_z," +
            "dim_currentpos_x,dim_currentpos_y,dim_currentpos_z," +
            "custom_transform_set,scale_x_observed");
    }

    private static void WriteRow(StreamWriter sw, Guid sessionId, Row r)
    {
        var inv = CultureInfo.InvariantCulture;
        sw.WriteLine(string.Join(",", new[]
        {
            sessionId.ToString("N"),
            SchemaVersion.ToString(inv),
            EscapeCsv(r.Source),
            (r.RealTimeMs - startTickMs).ToString(inv),
            r.ServerTickMs.ToString(inv),
            r.RenderFrameId.ToString(inv),
            r.ShipId.ToString(inv),
            r.PlayerId.ToString(inv),
            EscapeCsv(r.RendererClass),
            r.BeId.ToString(inv),
            r.BeOffsetX.ToString(inv),
            r.BeOffsetY.ToString(inv),
            r.BeOffsetZ.ToString(inv),
            r.BeWorldX.ToString(inv),
            r.BeWorldY.ToString(inv),
            r.BeWorldZ.ToString(inv),
            r.WasRewritten ? "1" : "0",
            DDD(r.CameraDistance),
            FFF(r.ShipYaw),
            FFF(r.YawOff),
            FFF(r.YawDeg),
            EscapeCsv(r.PathTaken),
            DDD(r.ShipPosY),
            DDD(r.SmoothingOffsetY),
            DDD(r.PreFloorWorldY),
            DDD(r.ChunkAnchorY),
            DDD(r.ShipPosX),
            DDD(r.ShipPosZ),
            DDD(r.SmoothingOffsetX),
            DDD(r.SmoothingOffsetZ),
            DDD(r.PreFloorWorldX),
            DDD(r.PreFloorWorldZ),
            DDD(r.DimCurrentPosX),
            DDD(r.DimCurrentPosY),
            DDD(r.DimCurrentPosZ),
            r.CustomTransformSet ? "1" : "0",
            FFF(r.ScaleXObserved),
        }));
    }

    /// <summary>Float fixed-4 with NaN→empty convention for optional values.</summary>
    private static string FFF(float v)
        => float.IsNaN(v) ? "" : v.ToString("F4", CultureInfo.InvariantCulture);

    /// <summary>
    /// Double fixed-4 with NaN→empty convention for optional columns.
    /// </summary>
    private static string DDD(double v)
        => double.IsNaN(v) ? "" : v.ToString("F4", CultureInfo.InvariantCulture);

    /// <summary>
    /// Replace commas with underscores so free-text values with
    /// embedded separators don't break the CSV column count.
    /// </summary>
    private static string EscapeCsv(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if (s.IndexOf(',') < 0) return s;
        return s.Replace(',', '_');
    }

    /// <summary>
    /// Each row is a value copy, and its column order has to match WriteHeader and WriteRow
    /// exactly.
    /// </summary>
    public struct Row
    {
        public long RealTimeMs;
        public long ServerTickMs;
        public long RenderFrameId;
        public long ShipId;
        public long PlayerId;
        public string Source;
        public string RendererClass;
        public long BeId;
        public int BeOffsetX;
        public int BeOffsetY;
        public int BeOffsetZ;
        public int BeWorldX;
        public int BeWorldY;
        public int BeWorldZ;
        public bool WasRewritten;
        public double CameraDistance;
        public float ShipYaw;
        public float YawOff;
        public float YawDeg;
        public string PathTaken;
        public double ShipPosY;
        public double SmoothingOffsetY;
        public double PreFloorWorldY;
        public double ChunkAnchorY;
        public double ShipPosX;       // NaN-when-unavailable
        public double ShipPosZ;       // NaN-when-unavailable
        public double SmoothingOffsetX; // NaN-when-unavailable
        public double SmoothingOffsetZ; // NaN-when-unavailable
        public double PreFloorWorldX;   // NaN-when-unavailable
        public double PreFloorWorldZ;   // NaN-when-unavailable
        public double DimCurrentPosX;   // NaN-when-unavailable
        public double DimCurrentPosY;   // NaN-when-unavailable
        public double DimCurrentPosZ;   // NaN-when-unavailable
        // v6 columns. Both default to the "no producer at this row"
        // sentinels (false / NaN); only animation-anchor rows fill them.
        public bool CustomTransformSet;
        public float ScaleXObserved;    // NaN-when-unavailable
    }
}
