/*
 * Records yaw-carry decisions for one ship and player into an in-memory row buffer and writes them
 * as a CSV file under the server data path when the trace stops. Start resets the shared static
 * state (server API, session id, target ids, deadline) and sets IsActive. EmitCall appends a row
 * only while active and only for the traced ship, and it ends the trace itself once the deadline
 * passes. StopAndWrite and the deadline both go through StopAndWriteInternal, which clears
 * IsActive and the buffer whether the write succeeds or fails. Because all state is static, only
 * one trace exists at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Per-tick yaw-carry decision recorder. Rows are buffered in memory
    /// for one (player, ship) target and written out as CSV on stop.
    /// Module-level static by design.
    /// </summary>
    public static class YawCarryTrace
    {
        /// <summary>
        /// Written into the schema_version column of every CSV row.
        /// </summary>
        public const int SchemaVersion = 1;
        /// <summary>
        /// Once the buffer holds this many rows, EmitCall returns before its deadline check, so a
        /// full buffer is written only by StopAndWrite or by the next Start.
        /// </summary>
        public const int MaxRows = 1_000_000;

        public static bool IsActive { get; private set; } = false;

        private static ICoreServerAPI serverApi;
        private static Guid sessionId;
        private static long startTickMs;
        /// <summary>
        /// Zero means no auto-stop; Start sets it to zero when durationSeconds is zero or negative.
        /// </summary>
        private static long stopAtTickMs;
        /// <summary>
        /// -1 means no target; ActiveTarget reports (-1, -1) whenever no trace is active.
        /// </summary>
        private static long tracePlayerId = -1L;
        private static long traceShipId = -1L;
        private static readonly List<Row> rows = new List<Row>();
        private static string traceLabel = "";

        /// <summary>
        /// Stored in each row as its int value, and WriteRow prints both the name and the number,
        /// so renumbering these members changes the path_code column.
        /// </summary>
        public enum CallPath { SkipDyawTooSmall = 0, SkipFingerprintMatch = 1, Applied = 2 }

        private struct Row
        {
            public long RealTimeMs;
            public long ShipId;
            public long PlayerId;
            public int PathCode;
            public float ShipYaw;
            public float DyawRead;
            public int LastFingerprint;
            public int CurrentFingerprint;
            public bool FingerprintMatched;
            public double PlayerXPre, PlayerZPre;
            public double PlayerXPost, PlayerZPost;
            public double PivotX, PivotZ;
            public double ComX, ComZ;
            public double DisplacementX, DisplacementZ;
            public double Radius;
            public double ExpectedTangential;
        }

        /// <summary>
        /// Returns a status message rather than throwing for an active trace. Example: started at
        /// elapsed 120000 ms with durationSeconds 2.5, stopAtTickMs becomes 122500.
        /// </summary>
        public static string Start(ICoreServerAPI api, long playerId, long shipId, double durationSeconds, string label = "")
        {
            string supersedeNote = "";
            if (IsActive)
            {
                // Flushing before the fields are overwritten keeps the earlier target's rows from
                // being discarded or written under the new player and ship ids.
                string prev = StopAndWriteInternal();
                supersedeNote = " (auto-flushed prior trace to " + prev + ")";
            }
            serverApi = api;
            sessionId = Guid.NewGuid();
            tracePlayerId = playerId;
            traceShipId = shipId;
            traceLabel = label ?? "";
            rows.Clear();
            startTickMs = api.World.ElapsedMilliseconds;
            stopAtTickMs = durationSeconds > 0 ? startTickMs + (long)(durationSeconds * 1000.0) : 0;
            IsActive = true;
            return "Started yawcarry trace for player " + playerId + ", ship " + shipId +
                ", duration " + (durationSeconds > 0 ? durationSeconds.ToString("F1") + "s" : "no auto-stop") +
                (string.IsNullOrEmpty(traceLabel) ? "" : ", label '" + traceLabel + "'") +
                " [session " + sessionId.ToString("N") + " schema v" + SchemaVersion + "]." + supersedeNote;
        }

        /// <summary>
        /// Only path from outside that can write a file with no deadline set.
        /// </summary>
        public static string StopAndWrite()
        {
            if (!IsActive) return "No yawcarry trace is active.";
            return StopAndWriteInternal();
        }

        /// <summary>
        /// Tick-path emit. Hot path — no allocations beyond the row append. The caller
        /// passes the float / double / int fields as locals captured along the already-
        /// branched decision path; this helper is the only sink.
        /// </summary>
        public static void EmitCall(
            CallPath path,
            long shipId,
            float shipYaw,
            float dyawRead,
            int lastFingerprint,
            int currentFingerprint,
            double playerXPre,
            double playerZPre,
            double playerXPost,
            double playerZPost,
            double pivotX,
            double pivotZ,
            double comX,
            double comZ)
        {
            // Checks are ordered cheapest first, so an inactive trace or another ship costs a
            // single comparison per tick.
            if (!IsActive) return;
            if (shipId != traceShipId) return;
            if (rows.Count >= MaxRows) return;
            ICoreServerAPI api = serverApi;
            // With no API reference the time reads 0, which never reaches a positive deadline.
            long now = api == null ? 0L : api.World.ElapsedMilliseconds;
            // When the deadline has passed, the file is written and this call's own row is not
            // recorded.
            if (stopAtTickMs > 0 && now >= stopAtTickMs)
            {
                StopAndWriteInternal();
                return;
            }
            // Displacement is how far the player moved this call, and the radius is the player's
            // distance from the pivot before the move.
            double dx = playerXPost - playerXPre;
            double dz = playerZPost - playerZPre;
            double rx = playerXPre - pivotX;
            double rz = playerZPre - pivotZ;
            double radius = Math.Sqrt(rx * rx + rz * rz);
            // Expected sideways travel for a rotation of dyawRead radians at that radius. Example:
            // pre (12, 5), pivot (9, 1) gives r (3, 4) and radius 5; a dyaw of 0.1 gives 5 ×
            // sin(0.1) ≈ 0.4992.
            double expectedTangential = radius * Math.Sin((double)dyawRead);
            rows.Add(new Row
            {
                RealTimeMs = now,
                ShipId = shipId,
                PlayerId = tracePlayerId,
                PathCode = (int)path,
                ShipYaw = shipYaw,
                DyawRead = dyawRead,
                LastFingerprint = lastFingerprint,
                CurrentFingerprint = currentFingerprint,
                FingerprintMatched = (lastFingerprint == currentFingerprint),
                PlayerXPre = playerXPre,
                PlayerZPre = playerZPre,
                PlayerXPost = playerXPost,
                PlayerZPost = playerZPost,
                PivotX = pivotX,
                PivotZ = pivotZ,
                ComX = comX,
                ComZ = comZ,
                DisplacementX = dx,
                DisplacementZ = dz,
                Radius = radius,
                ExpectedTangential = expectedTangential
            });
        }

        private static string StopAndWriteInternal()
        {
            if (!IsActive) return "(not active)";
            // Cleared first so EmitCall calls made after this point return at once.
            IsActive = false;
            ICoreServerAPI api = serverApi;
            if (api == null)
            {
                rows.Clear();
                return "Trace state corrupted (no server API ref); buffer cleared.";
            }

            // The file goes under ModData/rentevo/traces inside the server data path, which is
            // created if absent.
            string tracesDir = api.GetOrCreateDataPath(Path.Combine("ModData", "rentevo", "traces"));
            // Local time at one-second resolution; two stops in the same second for the same
            // player, ship and label produce the same name, and the later file overwrites the
            // earlier one because the writer does not append.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string labelSuffix = string.IsNullOrEmpty(traceLabel) ? "" : "-" + traceLabel;
            string fileName = "yawcarry-trace-p" + tracePlayerId + "-s" + traceShipId + "-" + stamp + labelSuffix + ".csv";
            string path = Path.Combine(tracesDir, fileName);
            // Captured before the buffer is cleared so the message reports the written count.
            int writtenRows = rows.Count;
            try
            {
                using (var sw = new StreamWriter(path, false, Encoding.UTF8))
                {
                    WriteHeader(sw);
                    foreach (var r in rows) WriteRow(sw, sessionId, r);
                }
            }
            catch (Exception ex)
            {
                // The buffer is dropped on failure too, so rows from a failed write cannot be
                // retried.
                rows.Clear();
                return "Yawcarry trace write failed: " + ex.GetType().Name + ": " + ex.Message;
            }
            rows.Clear();
            return "Wrote " + writtenRows + " yawcarry rows to " + path;
        }

        private static void WriteHeader(StreamWriter sw)
        {
            sw.WriteLine("session_id,schema_version,source,real_time_ms,ship_id,player_id,path," +
                "path_code,ship_yaw,dyaw_read,last_fingerprint,current_fingerprint,fingerprint_matched," +
                "player_x_pre,player_z_pre,player_x_post,player_z_post,pivot_x,pivot_z,com_x,com_z," +
                "displacement_x,displacement_z,radius,expected_tangential");
        }

        private static void WriteRow(StreamWriter sw, Guid sessionId, Row r)
        {
            // Invariant culture keeps '.' as the decimal separator; a comma separator from some
            // cultures would split values into extra CSV columns.
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Casting back to CallPath turns the stored code into its member name for the path
            // column.
            string pathName = ((CallPath)r.PathCode).ToString();
            sw.WriteLine(string.Join(",", new string[] {
                sessionId.ToString("N"),
                SchemaVersion.ToString(inv),
                "yawcarry",
                r.RealTimeMs.ToString(inv),
                r.ShipId.ToString(inv),
                r.PlayerId.ToString(inv),
                pathName,
                r.PathCode.ToString(inv),
                r.ShipYaw.ToString("F6", inv),
                r.DyawRead.ToString("F6", inv),
                r.LastFingerprint.ToString(inv),
                r.CurrentFingerprint.ToString(inv),
                r.FingerprintMatched ? "1" : "0",
                r.PlayerXPre.ToString("F4", inv),
                r.PlayerZPre.ToString("F4", inv),
                r.PlayerXPost.ToString("F4", inv),
                r.PlayerZPost.ToString("F4", inv),
                r.PivotX.ToString("F4", inv),
                r.PivotZ.ToString("F4", inv),
                r.ComX.ToString("F4", inv),
                r.ComZ.ToString("F4", inv),
                r.DisplacementX.ToString("F6", inv),
                r.DisplacementZ.ToString("F6", inv),
                r.Radius.ToString("F4", inv),
                r.ExpectedTangential.ToString("F6", inv)
            }));
        }

        // Read accessors; the row buffer itself is never exposed.
        public static (long playerId, long shipId) ActiveTarget
        {
            // Returns the stored ids only while active; after a stop the fields keep their old
            // values but are hidden behind the sentinel pair.
            get
            {
                if (!IsActive) return (-1L, -1L);
                return (tracePlayerId, traceShipId);
            }
        }

        /// <summary>
        /// Zero after any stop, because every stop path clears the buffer.
        /// </summary>
        public static int RowCount => rows.Count;
    }
}
