using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Vintagestory.API.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util;

/// <summary>
/// Per-call diagnostic trace for entity-side rotation hooks on a chunky
/// ship. Rows are buffered in memory between <see cref="Start"/> and
/// <see cref="StopAndWrite"/> and then written to a CSV file.
/// Default-OFF; not persisted with the world; reset on game restart.
/// </summary>
/// <remarks>
/// <para>
/// One row per call. The discriminator dimension is the 4-bucket
/// <see cref="CallPath"/> <c>path_code</c>; each row also carries
/// <c>fingerprint_matched</c> and <c>prefix_ran_for_us</c>, the player
/// displacement between the pre and post positions, and, when a pivot is
/// given, the radius around the pivot and the expected tangential
/// displacement for the read yaw delta.
/// </para>
/// </remarks>
public static class ServerRotationTrace
{
    public const int SchemaVersion = 2;

    public const int MaxRows = 1_000_000;

    // Identity state is set in Start and stays stable for the trace's
    // lifetime. EmitCall drops rows from ships other than traceShipId.
    // The rows buffer is reused across Start calls (Clear-in-place).
    private static ICoreServerAPI serverApi;
    private static Guid sessionId;
    private static long startTickMs;
    private static long stopAtTickMs;
    private static long tracePlayerId = -1;
    private static long traceShipId = -1;
    private static string traceLabel = "";
    private static readonly List<Row> rows = new();
    public static bool IsActive { get; private set; } = false;

    // The trace is only active between Start() and Stop() calls.
    /// <summary>
    /// Begin a trace window. Idempotent — calling while already active
    /// auto-flushes the prior window before re-arming so a follow-up
    /// Start doesn't lose the prior data. Returns a human-readable
    /// status string suitable for surfacing back through the chat
    /// command result pipeline.
    /// </summary>
    /// <param name="api">Server API for tick time access.</param>
    /// <param name="playerId">Filter target.</param>
    /// <param name="shipId">Filter target.</param>
    /// <param name="durationSeconds">Auto-stop timer; ≤0 = indefinite.</param>
    /// <param name="label">Optional free-text annotation embedded in the
    /// trace CSV filename.</param>
    public static string Start(
        ICoreServerAPI api,
        long playerId,
        long shipId,
        double durationSeconds,
        string label = "")
    {
        string flushNote = "";
        if (IsActive)
        {
            string flushResult = StopAndWriteInternal();
            flushNote = $" (auto-flushed prior trace to {flushResult})";
        }

        serverApi = api;
        sessionId = Guid.NewGuid();
        tracePlayerId = playerId;
        traceShipId = shipId;
        traceLabel = label ?? "";
        rows.Clear();
        startTickMs = api.World.ElapsedMilliseconds;
        stopAtTickMs = durationSeconds > 0
            ? startTickMs + (long)(durationSeconds * 1000)
            : 0;
        IsActive = true;

        return
            $"Started serverrotation trace for player {playerId}, ship {shipId}, " +
            $"duration {(durationSeconds > 0 ? $"{durationSeconds:F1}s" : "no auto-stop")}" +
            (string.IsNullOrEmpty(traceLabel) ? "" : $", label '{traceLabel}'") +
            $" [session {sessionId:N} schema v{SchemaVersion}].{flushNote}";
    }

    public static string StopAndWrite()
    {
        if (!IsActive)
            return "No serverrotation trace is active.";
        return StopAndWriteInternal();
    }

    /// <summary>
    /// Discriminator on what each rotation call branch did.
    /// </summary>
    public enum CallPath
    {
        /// <summary>
        /// The entity is not standing on the ship; no rotation applied.
        /// </summary>
        NotStandingOn = 0,

        /// <summary>
        /// Declined because the read yaw delta was too small.
        /// </summary>
        SkipDyawTooSmall = 1,

        /// <summary>
        /// Declined because the action fingerprint did not change since the
        /// last applied rotation.
        /// </summary>
        SkipFingerprintMatch = 2,

        /// <summary>
        /// The rotation around the pivot was applied.
        /// </summary>
        Applied = 3,
    }

    /// <summary>
    /// Write all buffered rows to a CSV, clear the buffer, and
    /// flip <see cref="IsActive"/> false.
    /// </summary>
    private static string StopAndWriteInternal()
    {
        if (!IsActive)
            return "(not active)";

        IsActive = false;

        ICoreServerAPI api = serverApi;
        if (api == null)
        {
            // Nothing here locks the buffer, so EmitCall and the flush are expected to run on one
            // thread.
            rows.Clear();
            return "Trace state corrupted (no server API ref); buffer cleared.";
        }

        string dir = api.GetOrCreateDataPath(
            Path.Combine("ModData", "rentevo", "traces"));
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string suffix = string.IsNullOrEmpty(traceLabel) ? "" : $"-{traceLabel}";
        string filename =
            $"serverrotation-trace-p{tracePlayerId}-s{traceShipId}-{stamp}{suffix}.csv";
        string fullPath = Path.Combine(dir, filename);

        int rowCount = rows.Count;

        try
        {
            using (var sw = new StreamWriter(fullPath, false, Encoding.UTF8))
            {
                WriteHeader(sw);
                foreach (var r in rows)
                {
                    WriteRow(sw, sessionId, r);
                }
            }
        }
        catch (Exception ex)
        {
            rows.Clear();
            return $"Serverrotation trace write failed: {ex.GetType().Name}: {ex.Message}";
        }

        rows.Clear();
        return $"Wrote {rowCount} serverrotation rows to {fullPath}";
    }

    // ---- Public emit API ------------------------------------------------

    /// <summary>
    /// Emit a single rotation-call observation. Call from a single shared
    /// checkpoint inside each entry point after the rotation method has run
    /// (or declined), so every return path captures exactly one row per
    /// invocation.
    /// </summary>
    public static void EmitCall(
        CallPath path,
        Entity entity,
        EntityChunkyShip ship,
        bool prefixRanForUs,
        float shipYawAtEntry,
        float dyawRead,
        int lastFingerprint,
        int currentFingerprint,
        double playerXPre,
        double playerZPre,
        double playerXPost,
        double playerZPost,
        double pivotX,
        double pivotZ,
        bool posIsEntityPos)
    {
        if (!IsActive) return;
        // Ship-id equality filter: rows from other ships are dropped.
        if (ship != null && ship.EntityId != traceShipId) return;

        // Drop new rows once the buffer is full.
        if (rows.Count >= MaxRows) return;

        long now = serverApi?.World.ElapsedMilliseconds ?? 0;
        if (stopAtTickMs > 0 && now >= stopAtTickMs)
        {
            // Auto-stop once the trace duration has elapsed.
            StopAndWriteInternal();
            return;
        }

        double pdx = playerXPost - playerXPre;
        double pdz = playerZPost - playerZPre;
        double expectedTangentialMag = double.NaN;
        double radius = double.NaN;
        if (!double.IsNaN(pivotX))
        {
            double rx = playerXPre - pivotX;
            double rz = playerZPre - pivotZ;
            radius = Math.Sqrt(rx * rx + rz * rz);
            // The chord for angle d is 2r·sin(d/2); r·sin(d) is close to it only for small angles.
            // Example: r = 5 and a delta of 0.1 rad give about 0.4992.
            expectedTangentialMag = radius * Math.Sin(
                Math.Abs(dyawRead));
        }

        rows.Add(new Row
        {
            RealTimeMs = now,
            EntityId = entity?.EntityId ?? -1,
            ShipId = ship?.EntityId ?? -1,
            PathCode = (int)path,
            PrefixRanForUs = prefixRanForUs,
            PosIsEntityPos = posIsEntityPos,
            ShipYaw = shipYawAtEntry,
            DyawRead = dyawRead,
            LastFingerprint = lastFingerprint,
            CurrentFingerprint = currentFingerprint,
            FingerprintMatched = lastFingerprint == currentFingerprint,
            PlayerXPre = playerXPre,
            PlayerZPre = playerZPre,
            PlayerXPost = playerXPost,
            PlayerZPost = playerZPost,
            PivotX = pivotX,
            PivotZ = pivotZ,
            DisplacementX = pdx,
            DisplacementZ = pdz,
            Radius = radius,
            ExpectedTangential = expectedTangentialMag,
        });
    }

    private static void WriteHeader(StreamWriter sw)
    {
        sw.WriteLine(
            "session_id,schema_version,source,real_time_ms,entity_id,ship_id," +
            "player_id,path,path_code,prefix_ran_for_us,pos_is_entity_pos," +
            "ship_yaw,dyaw_read,last_fingerprint,current_fingerprint," +
            "fingerprint_matched," +
            "player_x_pre,player_z_pre,player_x_post,player_z_post,pivot_x,pivot_z," +
            "displacement_x,displacement_z,radius,expected_tangential");
    }

    private static void WriteRow(StreamWriter sw, Guid sessionId, Row r)
    {
        var inv = CultureInfo.InvariantCulture;
        // An enum name that is not defined would be written as its number.
        string path = ((CallPath)r.PathCode).ToString();
        sw.WriteLine(string.Join(",", new[]
        {
            sessionId.ToString("N"),
            SchemaVersion.ToString(inv),
            "serverrotation",
            r.RealTimeMs.ToString(inv),
            r.EntityId.ToString(inv),
            r.ShipId.ToString(inv),
            tracePlayerId.ToString(inv),
            path,
            r.PathCode.ToString(inv),
            r.PrefixRanForUs ? "1" : "0",
            r.PosIsEntityPos ? "1" : "0",
            r.ShipYaw.ToString("F6", inv),
            r.DyawRead.ToString("F6", inv),
            r.LastFingerprint.ToString(inv),
            r.CurrentFingerprint.ToString(inv),
            r.FingerprintMatched ? "1" : "0",
            r.PlayerXPre.ToString("F4", inv),
            r.PlayerZPre.ToString("F4", inv),
            r.PlayerXPost.ToString("F4", inv),
            r.PlayerZPost.ToString("F4", inv),
            double.IsNaN(r.PivotX) ? "" : r.PivotX.ToString("F4", inv),
            double.IsNaN(r.PivotZ) ? "" : r.PivotZ.ToString("F4", inv),
            r.DisplacementX.ToString("F6", inv),
            r.DisplacementZ.ToString("F6", inv),
            double.IsNaN(r.Radius) ? "" : r.Radius.ToString("F4", inv),
            double.IsNaN(r.ExpectedTangential)
                ? ""
                : r.ExpectedTangential.ToString("F6", inv),
        }));
    }

    public static (long playerId, long shipId) ActiveTarget
        => IsActive ? (tracePlayerId, traceShipId) : (-1L, -1L);

    // ---- Internals ---------------------------------------------------

    public static int RowCount
    {
        get
        {
            return rows.Count;
        }
    }

    private struct Row
    {
        public long RealTimeMs;
        public long EntityId;
        public long ShipId;
        public int PathCode;
        public bool PrefixRanForUs;
        public bool PosIsEntityPos;
        public float ShipYaw;
        public float DyawRead;
        public int LastFingerprint;
        public int CurrentFingerprint;
        public bool FingerprintMatched;
        public double PlayerXPre;
        public double PlayerZPre;
        public double PlayerXPost;
        public double PlayerZPost;
        public double PivotX;
        public double PivotZ;
        public double DisplacementX;
        public double DisplacementZ;
        public double Radius;
        public double ExpectedTangential;
    }
}
