/*
 * Collects per-item ride samples during one trace window at a time and writes them to a CSV file
 * when the window ends. Start resets the shared static state and sets IsActive: session id, target
 * player and ship, label, row buffer, and start and stop ticks. The caller then calls EmitItem for
 * each moved item; it checks the time limit and the row cap, fills a TraceRow and hands it to
 * AppendRow, which turns it into a finished CSV line in the rows list. StopAndWriteInternal writes
 * the header and the buffered lines under the server data path, then clears the buffer and
 * deactivates. Start must run before EmitItem, because serverApi and startTickMs are set only
 * there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// All state is static, so one trace buffer is shared by every caller, and starting a new trace
    /// replaces the current one.
    /// </summary>
    public static class ItemRideTrace
    {
        /// <summary>
        /// Written into the second column of every row, so readers can tell layouts apart; it
        /// belongs with CsvHeader and the field order in AppendRow.
        /// </summary>
        public const int   SchemaVersion       = 1;
        /// <summary>
        /// Once the buffer holds this many rows, further emits are dropped, and only the first drop
        /// in a session logs a warning.
        /// </summary>
        private const int  MaxRows             = 1_000_000;
        /// <summary>
        /// 43 columns, in the same order as the fields array built in AppendRow; adding or moving a
        /// column means changing both.
        /// </summary>
        public const string CsvHeader =
            "session_id,schema_version,source,elapsed_ms,server_tick_ms," +
            "item_entity_id,item_code," +
            "item_x_pre,item_y_pre,item_z_pre,item_x_post,item_y_post,item_z_post," +
            "item_motion_x,item_motion_y,item_motion_z," +
            "ship_id,ship_x,ship_y,ship_z,ship_yaw," +
            "ship_dx,ship_dy,ship_dz,ship_dyaw," +
            "gate_proximity,gate_mid_air,gate_is_standing_on," +
            "applied_dx,applied_dy,applied_dz," +
            "applied_yaw_tangential_x,applied_yaw_tangential_z," +
            "lever_arm_x,lever_arm_z,pivot_x,pivot_z,distance_to_pivot," +
            "linear_cap_clipped,yaw_cap_clipped,proximity_ship_count," +
            "alive,on_ground";

        /// <summary>
        /// Public read of the active item-ride target. Returns -1 when
        /// the trace isn't active.
        /// </summary>
        public static long TargetShipId
        {
            get { return IsActive ? traceShipId : -1L; }
        }

        /// <summary>
        /// Only Start sets this to true, and every path through StopAndWriteInternal sets it back
        /// to false.
        /// </summary>
        public static bool IsActive { get; private set; } = false;

        private static Guid                sessionId      = Guid.Empty;
        private static long                tracePlayerId  = -1L;
        private static long                traceShipId    = -1L;
        /// <summary>
        /// Holds finished CSV lines rather than TraceRow values, so a flush only has to write
        /// strings.
        /// </summary>
        private static readonly List<string> rows         = new List<string>(2048);
        /// <summary>
        /// Makes the row-cap warning fire once per session; Start resets it.
        /// </summary>
        private static bool                overflowWarned = false;
        private static string              traceLabel     = "";
        /// <summary>
        /// Base for the elapsed_ms column, read from the server clock when the trace starts.
        /// </summary>
        private static long                startTickMs    = 0L;
        /// <summary>
        /// Zero means no auto-stop; any other value is the server tick after which the next emit
        /// flushes.
        /// </summary>
        private static long                stopAtTickMs   = 0L;
        /// <summary>
        /// Captured in Start; EmitItem reads the clock through it, and the flush uses it to resolve
        /// the data path.
        /// </summary>
        private static ICoreServerAPI      serverApi      = null;

        // -- Public API: start / emit / stop --

        /// <summary>
        /// Begin an item-ride trace window. Subsequent
        /// <see cref="EmitItem"/> calls append rows until
        /// <see cref="StopAndWrite"/> fires (or, if duration > 0,
        /// until that duration elapses — in which case the next emit
        /// triggers an inline flush). Returns a one-line confirmation
        /// suitable for chat reply.
        ///
        /// Only one trace can be active at a time. If a trace is
        /// already running, the previous buffer is flushed first.
        /// </summary>
        public static string Start(ICoreServerAPI api, long playerId, long shipId,
                                    double durationSeconds, string label = "")
        {
            string preflush = "";
            if (IsActive)
            {
                // The prior trace is written out under its own player, ship and label before its
                // fields are overwritten below.
                string prior = StopAndWriteInternal();
                preflush = $" (auto-flushed prior trace to {prior})";
            }

            serverApi      = api;
            // A fresh id for each window keeps rows from different sessions apart if files are
            // merged.
            sessionId      = Guid.NewGuid();
            tracePlayerId  = playerId;
            traceShipId    = shipId;
            // A null label becomes empty, so the filename and the reply only need an emptiness
            // test.
            traceLabel     = label ?? "";
            rows.Clear();
            overflowWarned = false;
            startTickMs    = api.World.ElapsedMilliseconds;
            // Example: a start at 50000 ms with a duration of 2.5 s gives 50000 + 2500 = 52500; a
            // duration of zero or less gives 0, which turns off the auto-stop check in EmitItem.
            stopAtTickMs   = durationSeconds > 0
                              ? startTickMs + (long)(durationSeconds * 1000.0)
                              : 0L;
            // Set last, after every field the emit path reads has been filled.
            IsActive       = true;

            // The session id is printed in "N" form, 32 hex digits without hyphens, the same form
            // as the session_id column.
            return $"Started item-ride trace for ship {shipId} (caller {playerId}), " +
                   $"duration {(durationSeconds > 0 ? durationSeconds.ToString("F1") + "s" : "no auto-stop")}" +
                   (string.IsNullOrEmpty(traceLabel) ? "" : ", label '" + traceLabel + "'") +
                   $" [session {sessionId:N} schema v{SchemaVersion}].{preflush}";
        }

        /// <summary>
        /// Emit one row for an item being moved along with a ship. Captures
        /// item pre/post positions, the host ship's deltas, pivot and
        /// lever-arm decomposition, cap-clip flags and the gate state.
        ///
        /// No-op when trace is inactive (just an IsActive check on the
        /// hot path, so the per-tick callback adds essentially zero cost
        /// when idle).
        /// </summary>
        public static void EmitItem(EntityItem item, EntityChunkyShip hostShip,
                                     int proximityShipCount,
                                     double itemXPre, double itemYPre, double itemZPre,
                                     bool gateMidAir,
                                     double appliedDx, double appliedDy, double appliedDz,
                                     double leverArmX, double leverArmZ,
                                     double appliedYawTangX, double appliedYawTangZ,
                                     bool linearCapClipped, bool yawCapClipped,
                                     double pivotX, double pivotZ)
        {
            // While idle the cost is this single flag test, before any allocation or API call.
            if (!IsActive) return;
            if (item == null)  return;

            try
            {
                // With no server API held, the clock reads as 0.
                long nowTickMs = serverApi != null
                                  ? serverApi.World.ElapsedMilliseconds
                                  : 0L;

                // The time limit is checked only when an emit arrives. With stopAt 52500, an emit
                // at 52516 flushes the file and its own sample is not recorded. An emit at exactly
                // 52500 is still recorded, because the test is strict. If no emit comes, the trace
                // stays active until StopAndWrite is called.
                if (stopAtTickMs > 0 && nowTickMs > stopAtTickMs)
                {
                    StopAndWriteInternal();
                    return;
                }

                // The cap is checked before any row is built, so dropped samples cost no
                // formatting.
                if (rows.Count >= MaxRows)
                {
                    if (!overflowWarned)
                    {
                        overflowWarned = true;
                        if (serverApi != null)
                        {
                            serverApi.Logger.Warning(
                                "ItemRideTrace buffer hit {0}-row cap (session {1}); " +
                                "subsequent rows are being dropped. Consider reducing trace " +
                                "duration or item count in proximity.",
                                MaxRows, sessionId);
                        }
                    }
                    return;
                }

                // item.Pos is read after the caller has moved the item, so it supplies the post
                // columns; the pre columns come from the parameters.
                EntityPos itemPos = item.Pos;
                // Any missing link in the stack, collectible or code chain yields an empty
                // item_code.
                string itemCode = item.Itemstack?.Collectible?.Code?.ToString() ?? "";

                // NaN stays when there is no host ship or pivot, and it is written as an empty
                // cell.
                double distToPivot = double.NaN;
                // Only the horizontal distance is measured, from the pre-move position. Example:
                // item at x 10, z 5 and pivot at x 7, z 1 gives sqrt(9 + 16) = 5.0000.
                if (hostShip != null && !double.IsNaN(pivotX) && !double.IsNaN(pivotZ))
                {
                    double dx2 = itemXPre - pivotX;
                    double dz2 = itemZPre - pivotZ;
                    distToPivot = Math.Sqrt(dx2 * dx2 + dz2 * dz2);
                }

                // With no host ship, the ship columns fall back to -1 or NaN, which AppendRow
                // writes as empty cells. Yaw and angular velocity pass through a nullable float so
                // that a null ship becomes NaN.
                var row = new TraceRow
                {
                    ElapsedMs         = nowTickMs - startTickMs,
                    ServerTickMs      = nowTickMs,
                    ItemEntityId      = item.EntityId,
                    ItemCode          = itemCode,
                    ItemXPre          = itemXPre,
                    ItemYPre          = itemYPre,
                    ItemZPre          = itemZPre,
                    ItemXPost         = itemPos.X,
                    ItemYPost         = itemPos.Y,
                    ItemZPost         = itemPos.Z,
                    ItemMotionX       = itemPos.Motion.X,
                    ItemMotionY       = itemPos.Motion.Y,
                    ItemMotionZ       = itemPos.Motion.Z,
                    ShipId            = hostShip?.EntityId ?? -1L,
                    ShipX             = hostShip?.Pos.X ?? double.NaN,
                    ShipY             = hostShip?.Pos.Y ?? double.NaN,
                    ShipZ             = hostShip?.Pos.Z ?? double.NaN,
                    ShipYaw           = hostShip?.Pos.Yaw ?? (float?)null ?? double.NaN,
                    ShipDx            = hostShip?.HorizontalDeltaX ?? double.NaN,
                    ShipDy            = hostShip?.VerticalDeltaY   ?? double.NaN,
                    ShipDz            = hostShip?.HorizontalDeltaZ ?? double.NaN,
                    ShipDyaw          = hostShip?.AngularVelocityY  ?? (float?)null ?? double.NaN,
                    // Gate state: the item is always in proximity when a row is
                    // emitted, so gate_proximity=1; gate_is_standing_on records
                    // whether a host ship was passed in.
                    GateProximity     = 1,
                    GateMidAir        = gateMidAir ? 1 : 0,
                    GateIsStandingOn  = (hostShip != null) ? 1 : 0,
                    AppliedDx         = appliedDx,
                    AppliedDy         = appliedDy,
                    AppliedDz         = appliedDz,
                    LeverArmX         = leverArmX,
                    LeverArmZ         = leverArmZ,
                    AppliedYawTangX   = appliedYawTangX,
                    AppliedYawTangZ   = appliedYawTangZ,
                    LinearCapClipped  = linearCapClipped ? 1 : 0,
                    YawCapClipped     = yawCapClipped    ? 1 : 0,
                    PivotX            = pivotX,
                    PivotZ            = pivotZ,
                    DistanceToPivot   = distToPivot,
                    ProximityShipCount= proximityShipCount,
                    Alive             = item.Alive ? 1 : 0,
                    OnGround          = item.OnGround ? 1 : 0
                };

                // The row is formatted here, while the values are current, rather than at flush
                // time.
                AppendRow(row);
            }
            catch { /* never let trace code break gameplay */ }
        }

        /// <summary>
        /// Public explicit stop. Flushes the active buffer to disk.
        /// Safe to call when no trace is running (no-op + result string).
        /// </summary>
        public static string StopAndWrite()
        {
            // Without this guard, a call while idle would run StopAndWriteInternal, which writes a
            // file (header only when the buffer is empty), or clears the buffer and reports
            // corrupted state when no API is held.
            if (!IsActive) return "No item-ride trace active.";
            return StopAndWriteInternal();
        }

        private static string StopAndWriteInternal()
        {
            // Without an API reference there is nowhere to write, so the buffer is discarded and
            // the reply says so.
            ICoreServerAPI api = serverApi;
            if (api == null)
            {
                IsActive = false;
                rows.Clear();
                return "Item-ride trace state corrupted (no server API ref); buffer cleared.";
            }

            // The subfolder is resolved through the server API's data path.
            string subDir   = Path.Combine("ModData", "rentevo", "traces");
            string traceDir = api.GetOrCreateDataPath(subDir);

            // Uses local time at one-second resolution.
            string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The label is split on every invalid filename character and rejoined with
            // underscores; for example, "a/b" becomes "-a_b".
            string safeLabel = string.IsNullOrEmpty(traceLabel)
                                ? ""
                                : "-" + string.Join("_", traceLabel.Split(Path.GetInvalidFileNameChars()));
            // Example: player 3, ship 42, label "a/b" gives
            // itemride-trace-p3-s42-<timestamp>-a_b.csv.
            string filename  = $"itemride-trace-p{tracePlayerId}-s{traceShipId}-{timestamp}{safeLabel}.csv";
            string fullPath  = Path.Combine(traceDir, filename);

            // The count is taken before the buffer is cleared, for use in the reply.
            int rowCount = rows.Count;
            try
            {
                // Append is false, so an existing file of the same name is replaced. Encoding.UTF8
                // makes StreamWriter write a byte-order mark first.
                using (var sw = new StreamWriter(fullPath, false, Encoding.UTF8))
                {
                    sw.WriteLine(CsvHeader);
                    foreach (var row in rows) sw.WriteLine(row);
                }
            }
            catch (Exception ex)
            {
                // A failed write still ends the trace and drops the buffered rows; nothing is kept
                // for a retry.
                IsActive = false;
                rows.Clear();
                return $"Item-ride trace flush failed: {ex.GetType().Name}: {ex.Message}";
            }

            IsActive = false;
            rows.Clear();

            return $"Wrote {rowCount} item-ride trace rows to {fullPath}";
        }

        /// <summary>
        /// Counts buffered rows only, so it reads zero after any stop.
        /// </summary>
        public static int RowCount => rows.Count;

        public static (long playerId, long shipId) ActiveTarget
            => IsActive ? (tracePlayerId, traceShipId) : (-1L, -1L);

        /// <summary>
        /// The struct is passed by read-only reference, so its many fields are not copied for each
        /// row.
        /// </summary>
        private static void AppendRow(in TraceRow row)
        {
            // Invariant culture keeps the decimal separator a '.', so numbers cannot be confused
            // with the ',' column separator.
            var inv = CultureInfo.InvariantCulture;
            const string sep = ",";

            // NaN becomes an empty cell; other values get four decimals, so 5.0 is written as
            // "5.0000" and 1.23456 as "1.2346".
            string D(double v)
            {
                if (double.IsNaN(v)) return "";
                return v.ToString("F4", inv);
            }
            // Negative values, such as the -1 sentinel for ids, become empty cells.
            string I(long v)   => v < 0 ? "" : v.ToString(inv);
            // Negative means not applicable and writes an empty cell; 0 writes "0", and any
            // positive value writes "1".
            string Tri(int v)  => v < 0 ? "" : (v == 0 ? "0" : "1");

            // Must follow CsvHeader column for column; "item" fills the source column.
            var fields = new[]
            {
                sessionId.ToString("N", inv),
                SchemaVersion.ToString(inv),
                "item",
                row.ElapsedMs.ToString(inv),
                row.ServerTickMs.ToString(inv),

                I(row.ItemEntityId),
                Csv(row.ItemCode),
                D(row.ItemXPre),  D(row.ItemYPre),  D(row.ItemZPre),
                D(row.ItemXPost), D(row.ItemYPost), D(row.ItemZPost),
                D(row.ItemMotionX), D(row.ItemMotionY), D(row.ItemMotionZ),

                I(row.ShipId),
                D(row.ShipX), D(row.ShipY), D(row.ShipZ), D(row.ShipYaw),
                D(row.ShipDx), D(row.ShipDy), D(row.ShipDz), D(row.ShipDyaw),

                Tri(row.GateProximity),
                Tri(row.GateMidAir),
                Tri(row.GateIsStandingOn),

                D(row.AppliedDx), D(row.AppliedDy), D(row.AppliedDz),
                D(row.AppliedYawTangX), D(row.AppliedYawTangZ),
                D(row.LeverArmX), D(row.LeverArmZ),
                D(row.PivotX),    D(row.PivotZ),
                D(row.DistanceToPivot),

                Tri(row.LinearCapClipped),
                Tri(row.YawCapClipped),
                (row.ProximityShipCount < 0 ? "" : row.ProximityShipCount.ToString(inv)),

                Tri(row.Alive),
                Tri(row.OnGround)
            };
            // The fields are joined without quoting; item_code is the only free-text value.
            rows.Add(string.Join(sep, fields));
        }

        /// <summary>
        /// Null-safe output of a string field (item_code); null becomes
        /// an empty field.
        /// </summary>
        internal static string Csv(string v)
        {
            // Only null is changed; any other text passes through as it is.
            return v ?? "";
        }

        // Per-row record.
        private struct TraceRow
        {
            /// <summary>
            /// ElapsedMs is relative to startTickMs, while ServerTickMs is the absolute server
            /// clock reading.
            /// </summary>
            public long    ElapsedMs;
            public long    ServerTickMs;
            public long    ItemEntityId;
            public string  ItemCode;
            public double  ItemXPre,  ItemYPre,  ItemZPre;
            public double  ItemXPost, ItemYPost, ItemZPost;
            public double  ItemMotionX, ItemMotionY, ItemMotionZ;
            public long    ShipId;
            public double  ShipX, ShipY, ShipZ, ShipYaw;
            public double  ShipDx, ShipDy, ShipDz, ShipDyaw;
            public int     GateProximity, GateMidAir, GateIsStandingOn;   // -1 = n/a, 0/1 = bool
            public double  AppliedDx, AppliedDy, AppliedDz;
            public double  AppliedYawTangX, AppliedYawTangZ;
            public double  LeverArmX, LeverArmZ;
            public double  PivotX, PivotZ, DistanceToPivot;
            public int     LinearCapClipped, YawCapClipped;
            public int     ProximityShipCount;                            // -1 = n/a
            public int     Alive, OnGround;                                // -1 = n/a, 0/1 = bool

            /// <summary>
            /// A parameterless struct constructor (C# 10 or later) sets every id, flag and count to
            /// -1 and every double to NaN, which AppendRow writes as empty cells.
            /// </summary>
            public TraceRow()
            {
                ElapsedMs          = 0L;
                ServerTickMs       = 0L;
                ItemEntityId       = -1L;
                ItemCode           = "";
                ItemXPre           = double.NaN;
                ItemYPre           = double.NaN;
                ItemZPre           = double.NaN;
                ItemXPost          = double.NaN;
                ItemYPost          = double.NaN;
                ItemZPost          = double.NaN;
                ItemMotionX        = double.NaN;
                ItemMotionY        = double.NaN;
                ItemMotionZ        = double.NaN;
                ShipId             = -1L;
                ShipX              = double.NaN;
                ShipY              = double.NaN;
                ShipZ              = double.NaN;
                ShipYaw            = double.NaN;
                ShipDx             = double.NaN;
                ShipDy             = double.NaN;
                ShipDz             = double.NaN;
                ShipDyaw           = double.NaN;
                GateProximity      = -1;
                GateMidAir         = -1;
                GateIsStandingOn   = -1;
                AppliedDx          = double.NaN;
                AppliedDy          = double.NaN;
                AppliedDz          = double.NaN;
                AppliedYawTangX    = double.NaN;
                AppliedYawTangZ    = double.NaN;
                LeverArmX          = double.NaN;
                LeverArmZ          = double.NaN;
                PivotX             = double.NaN;
                PivotZ             = double.NaN;
                DistanceToPivot    = double.NaN;
                LinearCapClipped   = -1;
                YawCapClipped      = -1;
                ProximityShipCount = -1;
                Alive              = -1;
                OnGround           = -1;
            }
        }
    }
}
