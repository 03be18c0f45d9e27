/*
 * Records one player's movement-carry calls against one ship on the server and writes them out as
 * CSV. Start sets a single static session, first writing out any session still active. EmitCall
 * appends a row for each matching call to an in-memory list, and StopAndWriteInternal writes every
 * row to a file under the mod data path and empties the list. The auto-stop deadline is checked
 * only inside EmitCall, so a timed trace that receives no further calls stays active until
 * StopAndWrite is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RenteVo.Shipwright.Behaviors;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util
{
    public static class PrefixCarryTrace
    {
        /// <summary>
        /// Written into every CSV row as schema_version.
        /// </summary>
        public const int SchemaVersion = 1;
        /// <summary>
        /// Once this many rows are buffered, further calls are dropped while the trace stays
        /// active.
        /// </summary>
        public const int MaxRows = 1000000;

        /// <summary>
        /// The numeric value is stored as path_code and the enum name is written in the path
        /// column, so renaming a member changes the CSV text.
        /// </summary>
        public enum CallPath
        {

            NoNearbyShips = 0,

            NotStandingOnAnyShip = 1,

            ClassifiedNoMotion = 2,

            ClassifiedSpeculativeCommit = 3,

            ClassifiedFallbackProbe = 4,

            ClassifiedSkipFingerprint = 5,
        }

        /// <summary>
        /// One buffered call. Ship fields hold NaN when no ship was matched and are written as
        /// empty cells.
        /// </summary>
        private struct Row
        {
            public long RealTimeMs;
            public long EntityId;
            public long ShipId;
            public int PathCode;
            public int NearbyShipCount;
            public double LinDxRequested, LinDzRequested;
            public double LinDxApplied, LinDzApplied;
            public bool HadCarry;
            public double PlayerXPre, PlayerZPre;
            public double PlayerXPost, PlayerZPost;
            public double ShipX, ShipZ;
            public float ShipYaw, ShipDyaw;
            public double DeckTopY;
        }

        private static ICoreServerAPI serverApi;
        private static Guid sessionId;
        /// <summary>
        /// Stays -1 until Start is called; ActiveTarget reports -1 whenever no trace is active.
        /// </summary>
        private static long tracePlayerId = -1;
        private static long traceShipId = -1;
        private static long startTickMs;
        /// <summary>
        /// A value of 0 means no auto-stop.
        /// </summary>
        private static long stopAtTickMs;
        private static string traceLabel = "";
        public static bool IsActive { get; private set; } = false;
        private static readonly List<Row> rows = new List<Row>();

        /// <summary>
        /// A durationSeconds of 0 or less disables auto-stop; a 2.5 s trace started at 10000 ms
        /// stops at 12500 ms. An active trace is written out before the new state is set, and its
        /// result is appended to the returned message.
        /// </summary>
        public static string Start(ICoreServerAPI api, long playerId, long shipId,
            double durationSeconds, string label = "")
        {

            string priorFlushMsg = "";
            if (IsActive)
            {
                string flushed = StopAndWriteInternal();
                priorFlushMsg = " (auto-flushed prior trace to " + flushed + ")";
            }

            serverApi         = api;
            sessionId         = Guid.NewGuid();
            tracePlayerId     = playerId;
            traceShipId       = shipId;
            traceLabel        = label ?? "";
            // Safe to clear here because any prior trace has already been flushed above.
            rows.Clear();
            startTickMs       = api.World.ElapsedMilliseconds;
            stopAtTickMs      = durationSeconds > 0
                              ? startTickMs + (long)(durationSeconds * 1000.0)
                              : 0;

            IsActive = true;

            return   "Started prefixcarry trace for player " + playerId +
                     ", ship " + shipId +
                     ", duration " + (durationSeconds > 0
                         ? durationSeconds.ToString("F1") + "s"
                         : "no auto-stop") +
                     (string.IsNullOrEmpty(traceLabel) ? "" : ", label '" + traceLabel + "'") +
                     " [session " + sessionId.ToString("N") +
                     " schema v" + SchemaVersion + "]." +
                     priorFlushMsg;
        }

        public static string StopAndWrite()
        {
            if (!IsActive) return "No prefixcarry trace is active.";
            return StopAndWriteInternal();
        }

        /// <summary>
        /// Rows are kept only for the traced entity. A null matchedShip is accepted, so calls where
        /// no ship was matched are still recorded, while a different ship is rejected.
        /// </summary>
        public static void EmitCall(
            CallPath path,
            Entity entity,
            Shipwright.EntityChunkyShip matchedShip,
            int nearbyShipCount,
            double linDxRequested, double linDzRequested,
            double linDxApplied,   double linDzApplied,
            bool hadCarry,
            double playerXPre,  double playerZPre,
            double playerXPost, double playerZPost,
            double deckTopY)
        {
            if (!IsActive) return;

            if (entity == null || entity.EntityId != tracePlayerId) return;

            if (matchedShip != null && matchedShip.EntityId != traceShipId) return;

            if (rows.Count >= MaxRows) return;

            // Falls back to 0 when no server API is held, which never reaches a positive deadline.
            long nowMs = serverApi?.World.ElapsedMilliseconds ?? 0;
            // The call that crosses the deadline writes the file and is itself not recorded.
            if (stopAtTickMs > 0 && nowMs >= stopAtTickMs)
            {
                StopAndWriteInternal();
                return;
            }

            rows.Add(new Row
            {
                RealTimeMs       = nowMs,
                EntityId         = entity.EntityId,
                ShipId           = matchedShip != null ? matchedShip.EntityId : -1L,
                PathCode         = (int)path,
                NearbyShipCount  = nearbyShipCount,
                LinDxRequested   = linDxRequested,
                LinDzRequested   = linDzRequested,
                LinDxApplied     = linDxApplied,
                LinDzApplied     = linDzApplied,
                HadCarry         = hadCarry,
                PlayerXPre       = playerXPre,
                PlayerZPre       = playerZPre,
                PlayerXPost      = playerXPost,
                PlayerZPost      = playerZPost,
                ShipX            = matchedShip?.Pos?.X ?? double.NaN,
                ShipZ            = matchedShip?.Pos?.Z ?? double.NaN,
                ShipYaw          = matchedShip?.Pos?.Yaw ?? float.NaN,
                ShipDyaw         = matchedShip?.AngularVelocityY ?? float.NaN,
                DeckTopY         = deckTopY
            });
        }

        /// <summary>
        /// IsActive is cleared first, so every return path leaves the trace stopped, and the buffer
        /// is emptied on every path, including a failed write.
        /// </summary>
        private static string StopAndWriteInternal()
        {
            if (!IsActive) return "(not active)";

            IsActive = false;

            var api = serverApi;
            if (api == null)
            {
                rows.Clear();
                return "Trace state corrupted (no server API ref); buffer cleared.";
            }

            string traceDir = api.GetOrCreateDataPath(
                Path.Combine("ModData", "rentevo", "traces"));
            string sessionStamp = System.DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The label goes into the file name verbatim. Two stops in the same second with the
            // same player, ship and label produce the same name, and the file is opened without
            // append.
            string safeLabel = string.IsNullOrEmpty(traceLabel) ? "" : "-" + traceLabel;
            string filename  = $"prefixcarry-trace-p{tracePlayerId}-s{traceShipId}-{sessionStamp}{safeLabel}.csv";
            string fullPath  = Path.Combine(traceDir, filename);

            // Captured before the buffer is cleared so the message can report it.
            int rowCount = rows.Count;

            try
            {
                using (var sw = new StreamWriter(fullPath, false, Encoding.UTF8))
                {
                    WriteHeader(sw);
                    foreach (Row r in rows)
                    {
                        WriteRow(sw, sessionId, r);
                    }
                }
            }
            catch (Exception ex)
            {
                rows.Clear();
                return "Prefixcarry trace write failed: " + ex.GetType().Name + ": " + ex.Message;
            }

            rows.Clear();

            return "Wrote " + rowCount + " prefixcarry rows to " + fullPath;
        }

        private static void WriteHeader(StreamWriter sw)
        {
            sw.WriteLine(
                "session_id," +
                "schema_version," +
                "source," +
                "real_time_ms," +
                "entity_id," +
                "ship_id," +
                "player_id," +
                "path," +
                "path_code," +
                "nearby_ship_count," +
                "lin_dx_requested," +
                "lin_dz_requested," +
                "lin_dx_applied," +
                "lin_dz_applied," +
                "had_carry," +
                "player_x_pre," +
                "player_z_pre," +
                "player_x_post," +
                "player_z_post," +
                "ship_x," +
                "ship_z," +
                "ship_yaw," +
                "ship_dyaw," +
                "deck_top_y"
            );
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator. Deltas and yaw use six decimals
        /// and positions use four. Values must stay in the same order as the WriteHeader columns,
        /// and player_id is read from the static field at write time.
        /// </summary>
        private static void WriteRow(StreamWriter sw, Guid sessionId, Row r)
        {

            var ci = CultureInfo.InvariantCulture;
            string pathName = ((CallPath)r.PathCode).ToString();
            sw.WriteLine(string.Join(",", new[]
            {
                sessionId.ToString("N"),
                SchemaVersion.ToString(ci),
                "prefixcarry",
                r.RealTimeMs.ToString(ci),
                r.EntityId.ToString(ci),
                r.ShipId.ToString(ci),
                tracePlayerId.ToString(ci),
                pathName,
                r.PathCode.ToString(ci),
                r.NearbyShipCount.ToString(ci),
                r.LinDxRequested.ToString("F6", ci),
                r.LinDzRequested.ToString("F6", ci),
                r.LinDxApplied.ToString("F6", ci),
                r.LinDzApplied.ToString("F6", ci),
                r.HadCarry ? "1" : "0",
                r.PlayerXPre.ToString("F4", ci),
                r.PlayerZPre.ToString("F4", ci),
                r.PlayerXPost.ToString("F4", ci),
                r.PlayerZPost.ToString("F4", ci),
                double.IsNaN(r.ShipX) ? "" : r.ShipX.ToString("F4", ci),
                double.IsNaN(r.ShipZ) ? "" : r.ShipZ.ToString("F4", ci),
                float.IsNaN(r.ShipYaw) ? "" : r.ShipYaw.ToString("F6", ci),
                float.IsNaN(r.ShipDyaw) ? "" : r.ShipDyaw.ToString("F6", ci),
                double.IsNaN(r.DeckTopY) ? "" : r.DeckTopY.ToString("F4", ci),
            }));
        }

        /// <summary>
        /// Counts the rows buffered so far; it drops back to 0 after each write or failed write.
        /// </summary>
        public static int RowCount => rows.Count;

        public static (long PlayerId, long ShipId) ActiveTarget
            => IsActive ? (tracePlayerId, traceShipId) : (-1L, -1L);

    }
}
