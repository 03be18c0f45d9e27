/*
 * Records one CSV row per OnClientTick call while a trace is active, describing one ship entity
 * and, optionally, one player. Each row holds the entity pose, the ship's movable block accessor
 * position and anchor, offsets derived from them and their largest mismatch, the player position
 * relative to the ship, frame timing and the ship's position-interpolator state. Start resets the
 * shared static state and arms an optional auto-stop. StopAndWrite, or the auto-stop in
 * OnClientTick, ends the trace, writes the buffered rows under the server's data path and empties
 * the buffer. All state is static, so only one trace runs at a time, and starting a new one
 * flushes the previous one first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace RenteVo.Shipwright.Util
{
    public static class ShipRenderFrameTrace
    {
        /// <summary>
        /// Gates OnClientTick, and is cleared at the very start of StopAndWriteInternal.
        /// </summary>
        public static bool IsActive { get; private set; } = false;
        /// <summary>
        /// Ids of the traced entities, matched against EntityId on each tick; -1 before the first
        /// Start.
        /// </summary>
        private static long tracePlayerId = -1;
        private static long traceShipId = -1;

        /// <summary>
        /// Captured by Start and needed to resolve the output directory and to read server elapsed
        /// time for each row; if it is null at stop, the buffered rows are discarded.
        /// </summary>
        private static ICoreServerAPI serverApi;
        private static Guid sessionId;
        private static long startTickMs;
        /// <summary>
        /// Zero means no auto-stop; otherwise OnClientTick ends the trace once its realTimeMs
        /// reaches this value.
        /// </summary>
        private static long stopAtTickMs;

        /// <summary>
        /// Held in memory until stop and capped at MaxRows; the list is reused across traces and
        /// cleared by Start and on every exit path of StopAndWriteInternal.
        /// </summary>
        private static readonly List<Row> rows = new List<Row>();

        /// <summary>
        /// NaN means there is no previous sample yet, which suppresses the move check and the
        /// per-row deltas on the first row; Start resets these values.
        /// </summary>
        private static double prevEntityX = double.NaN;
        private static double prevEntityY = double.NaN;
        private static double prevEntityZ = double.NaN;
        private static long lastPosChangeRealMs = 0;
        private static long lastEmitRealMs = 0;
        private static double prevDeltaTrackX = double.NaN;
        private static double prevDeltaTrackZ = double.NaN;

        private static string traceLabel = "";

        /// <summary>
        /// Written into every row beside the session id, identifying this column layout.
        /// </summary>
        public const int SchemaVersion = 3;
        /// <summary>
        /// Once this cap is reached, later ticks add nothing, but the trace stays active until it
        /// is stopped.
        /// </summary>
        public const int MaxRows = 2_000_000;

        /// <summary>
        /// Flushes any running trace first and reports where its file went, then resets all
        /// per-trace state. Example: starting at elapsed 5000 ms with durationSeconds 2.5 gives
        /// stopAtTickMs 7500, while a duration of 0 or less gives 0, meaning no auto-stop. A null
        /// label becomes empty.
        /// </summary>
        public static string Start(ICoreServerAPI api, long playerId, long shipId, double durationSeconds,
            string label = "")
        {
            string autoFlushSuffix = "";
            if (IsActive)
            {
                string prior = StopAndWriteInternal();
                autoFlushSuffix = $" (auto-flushed prior trace to {prior})";
            }

            serverApi = api;
            sessionId = Guid.NewGuid();
            tracePlayerId = playerId;
            traceShipId = shipId;
            traceLabel = label ?? "";
            rows.Clear();
            startTickMs = api.World.ElapsedMilliseconds;
            stopAtTickMs = durationSeconds > 0
                ? startTickMs + (long)(durationSeconds * 1000.0)
                : 0;

            prevEntityX = prevEntityY = prevEntityZ = double.NaN;
            prevDeltaTrackX = prevDeltaTrackZ = double.NaN;
            // Measuring from the start time makes last_pos_change_age_ms count up from the trace
            // start until the ship first moves.
            lastPosChangeRealMs = startTickMs;
            lastEmitRealMs = 0;

            IsActive = true;
            return $"Started renderframe trace for player {playerId}, ship {shipId}, " +
                   $"duration {(durationSeconds > 0 ? durationSeconds.ToString("F1") + "s" : "no auto-stop")}" +
                   (string.IsNullOrEmpty(traceLabel) ? "" : $", label '{traceLabel}'") +
                   $" [session {sessionId:N} schema v{SchemaVersion}].{autoFlushSuffix}";
        }

        /// <summary>
        /// Public entry point that reports an idle trace instead of returning the internal "(not
        /// active)" text.
        /// </summary>
        public static string StopAndWrite()
        {
            if (!IsActive) return "No renderframe trace is active.";
            return StopAndWriteInternal();
        }

        /// <summary>
        /// Appends one row per call for the traced ship. It returns without a row when inactive,
        /// when auto-stopping, at the row cap, on an unrecognised world type, or when the ship is
        /// not loaded. The player is optional, and its columns stay NaN when it is absent.
        /// </summary>
        public static void OnClientTick(IWorldAccessor world, long realTimeMs)
        {
            if (!IsActive) return;
            if (stopAtTickMs > 0 && realTimeMs >= stopAtTickMs)
            {
                StopAndWriteInternal();
                return;
            }
            if (rows.Count >= MaxRows) return;

            // Client and dedicated-server worlds are different concrete
            // types that both expose Entity collections; pick the
            // collection that matches the world actually hosting us so
            // a forced client-tick firehose off the dedicated server's
            // IWorldAccessor (which is an IServerWorldAccessor, not an
            // IClientWorldAccessor) doesn't silently abort on the cast.
            System.Collections.Generic.ICollection<Entity> loadedEntities;
            if (world is IClientWorldAccessor cw) loadedEntities = cw.LoadedEntities.Values;
            else if (world is IServerWorldAccessor sw) loadedEntities = sw.LoadedEntities.Values;
            else return;

            EntityChunkyShip ship = null;
            Entity player = null;
            // One pass finds both entities and stops early once both are found; a ship whose id
            // differs falls through to the player id test.
            foreach (var kv in loadedEntities)
            {
                if (kv is EntityChunkyShip s && s.EntityId == traceShipId)
                {
                    ship = s;
                }
                else if (kv.EntityId == tracePlayerId)
                {
                    player = kv;
                }
                if (ship != null && player != null) break;
            }
            if (ship == null) return;

            double ex = ship.Pos.X, ey = ship.Pos.Y, ez = ship.Pos.Z;
            float eyaw = ship.Pos.Yaw, epitch = ship.Pos.Pitch, eroll = ship.Pos.Roll;

            // Track entity position changes to compute time-since-move.
            if (!double.IsNaN(prevEntityX)
                && (Math.Abs(ex - prevEntityX) > 1e-9
                    || Math.Abs(ey - prevEntityY) > 1e-9
                    || Math.Abs(ez - prevEntityZ) > 1e-9))
            {
                lastPosChangeRealMs = realTimeMs;
            }
            // Stored on every recorded tick, so the move check compares consecutive rows with a
            // tolerance of 1e-9 per axis.
            prevEntityX = ex; prevEntityY = ey; prevEntityZ = ez;

            // BlockAccessorMovable snapshot.
            var ma = ship.Dimension;
            // NaN and zero defaults mark missing accessor data, and anchorApplied separates a real
            // zero anchor from having no anchor.
            double cpX = double.NaN, cpY = double.NaN, cpZ = double.NaN;
            float cpYaw = float.NaN;
            int anchorX = 0, anchorY = 0, anchorZ = 0;
            bool anchorApplied = false;
            if (ma != null)
            {
                cpX = ma.CurrentPos.X;
                cpY = ma.CurrentPos.Y;
                cpZ = ma.CurrentPos.Z;
                cpYaw = ma.CurrentPos.Yaw;
                if (ma is BlockAccessorMovable bam && bam.selectionTrackingOriginalPos != null)
                {
                    anchorX = bam.selectionTrackingOriginalPos.X;
                    anchorY = bam.selectionTrackingOriginalPos.Y;
                    anchorZ = bam.selectionTrackingOriginalPos.Z;
                    anchorApplied = true;
                }
            }
            // Offset of the entity from the integer anchor block. effX to effZ add it back, so
            // they equal the entity position up to floating-point rounding. Example: ex 100.75
            // with anchorX 100 gives subX 0.75 and effX 100.75.
            double subX = anchorApplied ? ex - anchorX : 0.0;
            double subY = anchorApplied ? ey - anchorY : 0.0;
            double subZ = anchorApplied ? ez - anchorZ : 0.0;
            double effX = anchorApplied ? anchorX + subX : double.NaN;
            double effY = anchorApplied ? anchorY + subY : double.NaN;
            double effZ = anchorApplied ? anchorZ + subZ : double.NaN;

            // Largest absolute per-axis gap between the entity position and CurrentPos, then
            // between the entity and the reconstructed position. NaN axes are skipped, and the
            // value stays 0 if nothing is comparable. Example: ex 10.50 and cpX 10.25 give 0.25,
            // unless another axis differs more.
            double poseMaxDiff = 0;
            if (!double.IsNaN(cpX)) poseMaxDiff = Math.Max(poseMaxDiff, Math.Abs(ex - cpX));
            if (!double.IsNaN(cpY)) poseMaxDiff = Math.Max(poseMaxDiff, Math.Abs(ey - cpY));
            if (!double.IsNaN(cpZ)) poseMaxDiff = Math.Max(poseMaxDiff, Math.Abs(ez - cpZ));
            if (anchorApplied)
            {
                poseMaxDiff = Math.Max(poseMaxDiff, Math.Abs(ex - effX));
                poseMaxDiff = Math.Max(poseMaxDiff, Math.Abs(ey - effY));
                poseMaxDiff = Math.Max(poseMaxDiff, Math.Abs(ez - effZ));
            }

            double playerX = double.NaN, playerY = double.NaN, playerZ = double.NaN;
            double playerRelX = double.NaN, playerRelY = double.NaN, playerRelZ = double.NaN;
            // The player_rel columns are the player position minus the ship entity position.
            if (player != null)
            {
                playerX = player.Pos.X; playerY = player.Pos.Y; playerZ = player.Pos.Z;
                playerRelX = playerX - ex;
                playerRelY = playerY - ey;
                playerRelZ = playerZ - ez;
            }

            // Zero on the first row of a trace because Start clears lastEmitRealMs; later rows
            // give the gap between consecutive recorded ticks, not counting ticks that returned
            // early.
            long frameDtMs = lastEmitRealMs > 0 ? realTimeMs - lastEmitRealMs : 0;
            lastEmitRealMs = realTimeMs;
            // Server elapsed time, or 0 when there is no server API reference.
            long serverTickMs = serverApi?.World.ElapsedMilliseconds ?? 0;

            // Per-row X and Z movement of the ship, which is 0 on the first row.
            double deltaEX = !double.IsNaN(prevDeltaTrackX) ? ex - prevDeltaTrackX : 0;
            double deltaEZ = !double.IsNaN(prevDeltaTrackZ) ? ez - prevDeltaTrackZ : 0;
            prevDeltaTrackX = ex;
            prevDeltaTrackZ = ez;

            // Entity-interpolator snapshot.
            int iQn = -1;
            // The -1 and NaN defaults are written as empty CSV fields when the ship has no
            // interpolation behaviour.
            float iDt = float.NaN, iTs = float.NaN, iYtg = float.NaN, iYcu = float.NaN;
            int iWt = -1;
            double iPLx = double.NaN, iPLz = double.NaN, iPNx = double.NaN, iPNz = double.NaN;
            var interp = ship.GetBehavior<EntityBehaviorInterpolatePosition>();
            if (interp != null)
            {
                iQn = interp.queueCount;
                iDt = interp.dtAccum;
                iTs = interp.targetSpeed;
                iWt = interp.wait;
                iPLx = interp.pL.x; iPLz = interp.pL.z;
                iPNx = interp.pN.x; iPNz = interp.pN.z;
                iYtg = interp.targetYaw;
                iYcu = interp.currentYaw;
            }

            long frameId = ClientRenderFrameCounter.Counter;
            rows.Add(new Row
            {
                RealTimeMs = realTimeMs,
                ServerTickMs = serverTickMs,
                ShipId = traceShipId,
                PlayerId = tracePlayerId,
                RenderFrameId = frameId,
                EntityX = ex, EntityY = ey, EntityZ = ez,
                EntityYaw = eyaw, EntityPitch = epitch, EntityRoll = eroll,
                CurrentPosX = cpX, CurrentPosY = cpY, CurrentPosZ = cpZ, CurrentPosYaw = cpYaw,
                AnchorX = anchorX, AnchorY = anchorY, AnchorZ = anchorZ,
                SubblockX = subX, SubblockY = subY, SubblockZ = subZ,
                EffectiveX = effX, EffectiveY = effY, EffectiveZ = effZ,
                PoseMaxDiff = poseMaxDiff,
                LastPosChangeAgeMs = realTimeMs - lastPosChangeRealMs,
                PlayerX = playerX, PlayerY = playerY, PlayerZ = playerZ,
                PlayerRelX = playerRelX, PlayerRelY = playerRelY, PlayerRelZ = playerRelZ,
                FrameDtMs = frameDtMs,
                DeltaEntityX = deltaEX, DeltaEntityZ = deltaEZ,
                InterpQueueCount = iQn, InterpDtAccum = iDt, InterpTargetSpeed = iTs,
                InterpWait = iWt, InterpPLX = iPLx, InterpPLZ = iPLz, InterpPNX = iPNx, InterpPNZ = iPNz,
                InterpTargetYaw = iYtg, InterpCurrentYaw = iYcu
            });
        }

        /// <summary>
        /// Clears IsActive before any file work, so a failure still ends the trace, and the buffer
        /// is emptied on every path. Rows go to ModData/rentevo/traces under the server data path,
        /// in a file named from the player id, ship id, local time to the second and the optional
        /// label. The file is created or overwritten, never appended. Returns a message with the
        /// row count and path, or the exception type and message.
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

            string dir = api.GetOrCreateDataPath(Path.Combine("ModData", "rentevo", "traces"));
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string labelSuffix = string.IsNullOrEmpty(traceLabel) ? "" : "-" + traceLabel;
            string fileName = $"renderframe-trace-p{tracePlayerId}-s{traceShipId}-{stamp}{labelSuffix}.csv";
            string fullPath = Path.Combine(dir, fileName);
            // Counted before writing, because the buffer is cleared afterwards.
            int written = rows.Count;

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
                return "Renderframe trace write failed: " + ex.GetType().Name + ": " + ex.Message;
            }

            rows.Clear();
            return $"Wrote {written} renderframe rows to {fullPath}";
        }

        /// <summary>
        /// The column names must stay in the same order as the values written by WriteRow.
        /// </summary>
        private static void WriteHeader(StreamWriter sw)
        {
            sw.WriteLine(
                "session_id," +
                "schema_version," +
                "source," +
                "real_time_ms," +
                "server_tick_ms," +
                "ship_id," +
                "player_id," +
                "render_frame_id," +
                "entity_x,entity_y,entity_z,entity_yaw,entity_pitch,entity_roll," +
                "currentpos_x,currentpos_y,currentpos_z,currentpos_yaw," +
                "anchor_x,anchor_y,anchor_z," +
                "subblock_x,subblock_y,subblock_z," +
                "effective_x,effective_y,effective_z," +
                "pose_max_diff," +
                "last_pos_change_age_ms," +
                "player_x,player_y,player_z," +
                "player_rel_x,player_rel_y,player_rel_z," +
                "frame_dt_ms," +
                "delta_entity_x,delta_entity_z," +
                "interp_queue_count,interp_dt_accum,interp_target_speed,interp_wait," +
                "interp_pL_x,interp_pL_z,interp_pN_x,interp_pN_z," +
                "interp_target_yaw,interp_current_yaw");
        }

        /// <summary>
        /// Formats with the invariant culture so decimals use a dot and cannot clash with the comma
        /// separator; no field is quoted. Entity values use F4, offsets and deltas use F6,
        /// PoseMaxDiff uses scientific E3, and NaN or negative sentinels become empty fields.
        /// </summary>
        private static void WriteRow(StreamWriter sw, Guid sessionId, Row r)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            sw.WriteLine(string.Join(",",
                sessionId.ToString("N"),
                SchemaVersion.ToString(inv),
                "renderframe",
                r.RealTimeMs.ToString(inv),
                r.ServerTickMs.ToString(inv),
                r.ShipId.ToString(inv),
                r.PlayerId.ToString(inv),
                r.RenderFrameId.ToString(inv),
                r.EntityX.ToString("F4", inv),
                r.EntityY.ToString("F4", inv),
                r.EntityZ.ToString("F4", inv),
                r.EntityYaw.ToString("F4", inv),
                r.EntityPitch.ToString("F4", inv),
                r.EntityRoll.ToString("F4", inv),
                DDD(r.CurrentPosX),
                DDD(r.CurrentPosY),
                DDD(r.CurrentPosZ),
                FFF(r.CurrentPosYaw),
                r.AnchorX.ToString(inv),
                r.AnchorY.ToString(inv),
                r.AnchorZ.ToString(inv),
                r.SubblockX.ToString("F6", inv),
                r.SubblockY.ToString("F6", inv),
                r.SubblockZ.ToString("F6", inv),
                DDD(r.EffectiveX),
                DDD(r.EffectiveY),
                DDD(r.EffectiveZ),
                r.PoseMaxDiff.ToString("E3", inv),
                r.LastPosChangeAgeMs.ToString(inv),
                DDD(r.PlayerX),
                DDD(r.PlayerY),
                DDD(r.PlayerZ),
                DDD(r.PlayerRelX),
                DDD(r.PlayerRelY),
                DDD(r.PlayerRelZ),
                r.FrameDtMs.ToString(inv),
                r.DeltaEntityX.ToString("F6", inv),
                r.DeltaEntityZ.ToString("F6", inv),
                r.InterpQueueCount < 0 ? "" : r.InterpQueueCount.ToString(inv),
                FFF(r.InterpDtAccum),
                FFF(r.InterpTargetSpeed),
                r.InterpWait < 0 ? "" : r.InterpWait.ToString(inv),
                DDD(r.InterpPLX),
                DDD(r.InterpPLZ),
                DDD(r.InterpPNX),
                DDD(r.InterpPNZ),
                FFF(r.InterpTargetYaw),
                FFF(r.InterpCurrentYaw)));
        }

        /// <summary>
        /// Returns an empty string for NaN, otherwise four decimals in the invariant culture; FFF
        /// does the same for floats.
        /// </summary>
        private static string DDD(double v) => double.IsNaN(v) ? "" : v.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
        private static string FFF(float v) => float.IsNaN(v) ? "" : v.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns (-1, -1) whenever no trace is running, even if ids from an earlier trace are
        /// still stored.
        /// </summary>
        public static (long playerId, long shipId) ActiveTarget =>
            IsActive ? (tracePlayerId, traceShipId) : (-1L, -1L);

        /// <summary>
        /// Number of rows buffered now, which is 0 right after a stop.
        /// </summary>
        public static int RowCount => rows.Count;

        /// <summary>
        /// Plain value snapshot of one tick, holding the raw values that WriteRow formats column by
        /// column.
        /// </summary>
        public struct Row
        {
            public long RealTimeMs;
            public long ServerTickMs;
            public long ShipId;
            public long PlayerId;
            public long RenderFrameId;

            public double EntityX, EntityY, EntityZ;
            public float EntityYaw, EntityPitch, EntityRoll;

            public double CurrentPosX, CurrentPosY, CurrentPosZ;
            public float CurrentPosYaw;

            public int AnchorX, AnchorY, AnchorZ;
            public double SubblockX, SubblockY, SubblockZ;
            public double EffectiveX, EffectiveY, EffectiveZ;
            public double PoseMaxDiff;
            public long LastPosChangeAgeMs;

            public double PlayerX, PlayerY, PlayerZ;
            public double PlayerRelX, PlayerRelY, PlayerRelZ;

            public long FrameDtMs;
            public double DeltaEntityX, DeltaEntityZ;

            public int InterpQueueCount;
            public float InterpDtAccum, InterpTargetSpeed;
            public int InterpWait;
            public double InterpPLX, InterpPLZ, InterpPNX, InterpPNZ;
            public float InterpTargetYaw, InterpCurrentYaw;
        }
    }
}
