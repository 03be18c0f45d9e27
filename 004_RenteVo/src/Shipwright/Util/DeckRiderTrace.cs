/*
 * Records per-tick diagnostics for one chosen ship and one chosen player into an in-memory CSV
 * buffer, then writes the buffer to a server data file when the trace stops. Start sets the shared
 * static state: target ids, session id, start time, optional stop time and previous angles. The
 * emit methods record nothing until Start has run. EmitShip and EmitRider each build a TraceRow,
 * add readings through FillShipDiagnostics, and hand it to AppendRow, which turns it into one CSV
 * line. The buffer is flushed by StopAndWrite, by Start if a trace is already running, or by the
 * next emit call after the stop time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// All state is static, so only one trace runs at a time, and a second Start replaces the
    /// current target rather than adding one.
    /// </summary>
    public static class DeckRiderTrace
    {
        /// <summary>
        /// Every row carries this value in its second column, so files with different column
        /// layouts can be told apart.
        /// </summary>
        public const int SchemaVersion = 9;

        /// <summary>
        /// Cap on buffered rows; once it is reached, emit calls still run their stop checks but add
        /// nothing, so a long trace keeps only its first million rows.
        /// </summary>
        private const int MaxRows = 1000000;

        /// <summary>
        /// Rows are written without names, so this column order has to match the fields array in
        /// AppendRow one for one; adding a column means editing both places and the TraceRow
        /// struct.
        /// </summary>
        public const string CsvHeader = "session_id,schema_version,source,elapsed_ms,server_tick_ms,ship_id,player_id,ship_x,ship_y,ship_z,ship_pitch,ship_yaw,ship_roll,ship_motion_x,ship_motion_y,ship_motion_z,ship_dx,ship_dy,ship_dz,ship_dpitch,ship_dyaw,ship_droll,blocks_currentpos_x,blocks_currentpos_y,blocks_currentpos_z,pos_currentpos_drift_y,player_x,player_y_pre,player_y_post,player_z,player_motion_x,player_motion_y,player_motion_z,player_on_ground,player_in_liquid,deck_top_y,snap_delta,max_allowed_snap,gate_motion_y,gate_deck,gate_window,snap_fired,snap_failure_reason,is_standing_on,standing_pivot_local_x,standing_pivot_local_y,standing_pivot_local_z,nearby_ship_count,ship_total_mass_kg,ship_chisel_mass_correction_kg,ship_corrected_mass_kg,ship_com_x,ship_com_y,ship_com_z,ship_displaced_volume_m3,ship_chisel_displacement_correction_m3,ship_vertical_velocity_mps,ship_wave_amplitude,world_sea_level,ship_relative_waterline_y,wind_speed_x,wind_speed_y,wind_speed_z,player_y_at_tick_start,ship_cavity_buoyant_m3,ship_flooded_m3,pos_is_entity_pos,controls_tries_to_move,carry_guard_action,carry_guard_drift_x,carry_guard_drift_z,carry_guard_expected_x,carry_guard_expected_z,ship_world_carve_count,ship_world_carve_delta";

        /// <summary>
        /// Marker for an int flag that was never set; AppendRow's Tri helper writes it as an empty
        /// cell, while 0 and any positive value become "0" and "1".
        /// </summary>
        public const int TriStateMissing = -1;

        /// <summary>
        /// Begins a trace for one player entity id and one ship entity id and returns a status
        /// message; a duration of zero or less means the trace runs until StopAndWrite or another
        /// Start.
        /// </summary>
        public static string Start(ICoreServerAPI api, long playerId, long shipId, double durationSeconds, string label = "")
        {
            string priorFlushed = "";
            // A running trace is written out first, so its rows are not mixed into the new
            // session; its status message is appended to the one returned here.
            if (IsActive)
            {
                string earlier = StopAndWriteInternal();
                priorFlushed = " (auto-flushed prior trace to " + earlier + ")";
            }
            serverApi = api;
            sessionId = Guid.NewGuid();
            tracePlayerId = playerId;
            traceShipId = shipId;
            traceLabel = label ?? "";
            // The rows list is shared across sessions, so clearing it here drops anything left
            // over.
            rows.Clear();
            startTickMs = api.World.ElapsedMilliseconds;
            // Absolute server time after which the next emit call ends the trace; for example, a
            // start of 10000 ms and 2.5 s gives 12500, and 0 disables auto-stop.
            stopAtTickMs = durationSeconds > 0 ? startTickMs + (long)(durationSeconds * 1000.0) : 0;
            // Resetting these lets the first ship call of the session through, and it gives that
            // row blank pitch and roll deltas instead of a difference against the previous
            // session's ship.
            lastShipEmitTickMs = -1;
            prevShipPitch = float.NaN;
            prevShipRoll = float.NaN;
            // Set last, after all state is ready, because the emit methods check only this flag.
            IsActive = true;
            return "Started trace for player " + playerId + ", ship " + shipId
                + ", duration " + (durationSeconds > 0 ? durationSeconds.ToString("F1") + "s" : "no auto-stop")
                + (string.IsNullOrEmpty(traceLabel) ? "" : ", label '" + traceLabel + "'")
                + " [session " + sessionId.ToString("N") + " schema v" + SchemaVersion + "]."
                + priorFlushed;
        }

        /// <summary>
        /// Adds one "ship" row for the traced ship, at most one per server time value; it is called
        /// directly and also from EmitRider, and calls for other ships are ignored.
        /// </summary>
        public static void EmitShip(EntityChunkyShip ship)
        {
            if (!IsActive) return;
            if (ship == null || ship.EntityId != traceShipId) return;
            // Any exception in this method is swallowed, so a tracing failure does not propagate
            // to the caller and only loses this row.
            try
            {
                // serverApi is null only if Start never ran; in that case time reads as 0.
                long now = serverApi?.World.ElapsedMilliseconds ?? 0;
                // The stop time is checked only when an emit happens, so a trace whose entities
                // stop emitting stays active until StopAndWrite.
                if (stopAtTickMs > 0 && now > stopAtTickMs)
                {
                    StopAndWriteInternal();
                    return;
                }
                // Repeated calls within the same server time value are skipped; because EmitRider
                // calls this method before writing its own row, each tick gets one ship sample.
                if (now == lastShipEmitTickMs) return;
                lastShipEmitTickMs = now;
                // The timestamp above is stored before this cap check, so when the buffer is full
                // the method returns on each new tick without touching the previous angles.
                if (rows.Count >= MaxRows) return;

                EntityPos shipPos = ship.Pos;
                var dim = ship.Dimension;
                double bx = dim?.CurrentPos?.X ?? double.NaN;
                double by = dim?.CurrentPos?.Y ?? double.NaN;
                double bz = dim?.CurrentPos?.Z ?? double.NaN;
                // Vertical gap between the entity position and the dimension's CurrentPos; it is
                // left blank when the dimension or its position is missing.
                double drift = !double.IsNaN(by) ? shipPos.Y - by : double.NaN;
                // Pitch and roll changes are differences against the previous ship row of this
                // session, so the first row has blanks; yaw takes AngularVelocityY directly rather
                // than a difference.
                double dpitch = !float.IsNaN(prevShipPitch) ? shipPos.Pitch - prevShipPitch : double.NaN;
                double droll = !float.IsNaN(prevShipRoll) ? shipPos.Roll - prevShipRoll : double.NaN;

                // The object initializer runs TraceRow's parameterless constructor first, so every
                // field not named here keeps its missing marker (NaN, -1 or TriStateMissing) and
                // is written as an empty cell.
                var row = new TraceRow
                {
                    ElapsedMs = now - startTickMs,
                    ServerTickMs = now,
                    Source = "ship",
                    ShipId = ship.EntityId,
                    PlayerId = -1,
                    HasShip = true,
                    ShipX = shipPos.X, ShipY = shipPos.Y, ShipZ = shipPos.Z,
                    ShipPitch = shipPos.Pitch, ShipYaw = shipPos.Yaw, ShipRoll = shipPos.Roll,
                    ShipMotionX = shipPos.Motion.X, ShipMotionY = shipPos.Motion.Y, ShipMotionZ = shipPos.Motion.Z,
                    ShipDx = ship.HorizontalDeltaX, ShipDy = ship.VerticalDeltaY, ShipDz = ship.HorizontalDeltaZ,
                    ShipDPitch = dpitch, ShipDYaw = ship.AngularVelocityY, ShipDRoll = droll,
                    BlocksPosX = bx, BlocksPosY = by, BlocksPosZ = bz, PosCurrentPosDriftY = drift,
                };
                // AppendRow formats the struct at once, so diagnostics must be filled before it; a
                // change to row after the append would never reach the file.
                FillShipDiagnostics(ship, ref row);
                AppendRow(in row);
                // The previous angles change only after a row was appended, so each delta spans
                // two recorded rows, not skipped calls.
                prevShipPitch = shipPos.Pitch;
                prevShipRoll = shipPos.Roll;
            }
            catch { }
        }

        /// <summary>
        /// Adds one "rider" row for the traced player describing a deck-snap attempt, using the
        /// heights, deck top, gate results and carry guard values the caller computed; ship is null
        /// when the player has no ship.
        /// </summary>
        public static void EmitRider(
            Entity entity,
            double playerYPre,
            double playerMotionY,
            EntityChunkyShip ship,
            double deckTopY,
            double maxAllowedSnap,
            bool gateMotionY,
            bool gateDeck,
            bool gateWindow,
            bool snapFired,
            double playerYPost,
            Vintagestory.API.MathTools.Vec3d standingPivot,
            int nearbyShipCount,
            double playerYAtTickStart,
            bool posIsEntityPos,
            bool controlsTriesToMove,
            string carryGuardAction,
            double carryGuardDriftX,
            double carryGuardDriftZ,
            double carryGuardExpectedX,
            double carryGuardExpectedZ)
        {
            if (!IsActive) return;
            if (entity == null || entity.EntityId != tracePlayerId) return;
            try
            {
                long now = serverApi?.World.ElapsedMilliseconds ?? 0;
                if (stopAtTickMs > 0 && now > stopAtTickMs)
                {
                    StopAndWriteInternal();
                    return;
                }

                // The ship row goes in first, so in the file a tick's ship row comes before its
                // rider row; for an untraced ship only the rider row is written.
                if (ship != null && ship.EntityId == traceShipId)
                {
                    EmitShip(ship);
                }

                // Checked after EmitShip, which applies its own cap check.
                if (rows.Count >= MaxRows) return;

                // Picks one reason by precedence: a fired snap wins, then a missing ship, then the
                // first failed gate in the order motion, deck, window. For example, snapFired
                // false, a ship present, gateMotionY true and gateDeck false gives "no_deck";
                // "unknown" means every gate passed but no snap fired.
                string tag;
                if (snapFired) tag = "ok";
                else if (ship == null) tag = "not_standing";
                else if (!gateMotionY) tag = "motion_up";
                else if (!gateDeck) tag = "no_deck";
                else if (!gateWindow) tag = "window";
                else tag = "unknown";

                // Offset of the standing pivot from the ship origin along world axes, with no
                // rotation applied; it stays blank unless both the pivot and the ship are present.
                double pvx = double.NaN, pvy = double.NaN, pvz = double.NaN;
                if (standingPivot != null && ship != null)
                {
                    var shipPos = ship.Pos;
                    pvx = standingPivot.X - shipPos.X;
                    pvy = standingPivot.Y - shipPos.Y;
                    pvz = standingPivot.Z - shipPos.Z;
                }

                // Positive when the deck top is above the player's pre-snap height: a deck at 64.5
                // and a player at 64.2 give 0.3.
                double delta = double.IsNaN(deckTopY) ? double.NaN : deckTopY - playerYPre;

                var entityPos = entity.Pos;
                // Only X and Z motion come from the entity; Y motion comes from the caller's
                // playerMotionY argument.
                double motionX = entityPos?.Motion.X ?? double.NaN;
                double motionZ = entityPos?.Motion.Z ?? double.NaN;

                // ShipDx, ShipDz and the pitch and roll deltas stay NaN in rider rows because the
                // previous-angle state belongs to the ship path.
                var row = new TraceRow
                {
                    ElapsedMs = now - startTickMs,
                    ServerTickMs = now,
                    Source = "rider",
                    ShipId = ship?.EntityId ?? -1,
                    PlayerId = tracePlayerId,
                    HasShip = ship != null,
                    ShipX = ship?.Pos.X ?? double.NaN,
                    ShipY = ship?.Pos.Y ?? double.NaN,
                    ShipZ = ship?.Pos.Z ?? double.NaN,
                    ShipPitch = ship?.Pos.Pitch ?? float.NaN,
                    ShipYaw = ship?.Pos.Yaw ?? float.NaN,
                    ShipRoll = ship?.Pos.Roll ?? float.NaN,
                    ShipMotionX = ship?.Pos.Motion.X ?? double.NaN,
                    ShipMotionY = ship?.Pos.Motion.Y ?? double.NaN,
                    ShipMotionZ = ship?.Pos.Motion.Z ?? double.NaN,
                    ShipDx = double.NaN,
                    ShipDy = ship?.VerticalDeltaY ?? double.NaN,
                    ShipDz = double.NaN,
                    ShipDPitch = double.NaN,
                    ShipDYaw = (double?)(ship?.AngularVelocityY) ?? double.NaN,
                    ShipDRoll = double.NaN,
                    BlocksPosX = ship?.Dimension?.CurrentPos?.X ?? double.NaN,
                    BlocksPosY = ship?.Dimension?.CurrentPos?.Y ?? double.NaN,
                    BlocksPosZ = ship?.Dimension?.CurrentPos?.Z ?? double.NaN,
                    PosCurrentPosDriftY = (ship != null && ship.Dimension?.CurrentPos != null)
                        ? ship.Pos.Y - ship.Dimension.CurrentPos.Y : double.NaN,
                    HasPlayer = true,
                    PlayerX = entityPos.X,
                    PlayerYPre = playerYPre,
                    PlayerYPost = playerYPost,
                    PlayerZ = entityPos.Z,
                    PlayerMotionX = motionX,
                    PlayerMotionY = playerMotionY,
                    PlayerMotionZ = motionZ,
                    PlayerOnGround = entity.OnGround ? 1 : 0,
                    PlayerInLiquid = entity.FeetInLiquid ? 1 : 0,
                    DeckTopY = deckTopY,
                    SnapDelta = delta,
                    MaxAllowedSnap = ship != null ? maxAllowedSnap : double.NaN,
                    GateMotionY = gateMotionY ? 1 : 0,
                    GateDeck = gateDeck ? 1 : 0,
                    GateWindow = gateWindow ? 1 : 0,
                    SnapFired = snapFired ? 1 : 0,
                    SnapFailureReason = tag,
                    IsStandingOn = !double.IsNaN(deckTopY) ? 1 : 0,
                    StandingPivotLocalX = pvx,
                    StandingPivotLocalY = pvy,
                    StandingPivotLocalZ = pvz,
                    NearbyShipCount = nearbyShipCount,
                    PlayerYAtTickStart = playerYAtTickStart,
                    PosIsEntityPos = posIsEntityPos ? 1 : 0,
                    ControlsTriesToMove = controlsTriesToMove ? 1 : 0,
                    CarryGuardAction = carryGuardAction,
                    CarryGuardDriftX = carryGuardDriftX,
                    CarryGuardDriftZ = carryGuardDriftZ,
                    CarryGuardExpectedX = carryGuardExpectedX,
                    CarryGuardExpectedZ = carryGuardExpectedZ,
                };
                // Ship-level diagnostics are added only when a ship was passed; without one those
                // columns stay blank.
                if (ship != null)
                {
                    FillShipDiagnostics(ship, ref row);
                }
                AppendRow(in row);
            }
            catch { }
        }

        /// <summary>
        /// Copies physics, fluid-displacement and world readings into row; each source is optional,
        /// and a missing behavior or world leaves its columns at their missing markers.
        /// </summary>
        private static void FillShipDiagnostics(EntityChunkyShip ship, ref TraceRow row)
        {
            var physics = ship.GetBehavior<EntityBehaviorShipPhysics>();
            if (physics != null)
            {
                row.ShipTotalMassKg = physics.LastTotalMassKg;
                row.ShipChiselMassCorrectionKg = physics.ChiselMassCorrectionKg;
                row.ShipCorrectedMassKg = physics.LastCorrectedMassKg;
                var com = physics.LastCenterOfMass;
                if (com != null)
                {
                    row.ShipComX = com.X;
                    row.ShipComY = com.Y;
                    row.ShipComZ = com.Z;
                }
                row.ShipDisplacedVolumeM3 = physics.LastDisplacedVolumeBlocks;
                row.ShipChiselDisplacementCorrectionM3 = physics.LastChiselDisplacementCorrectionM3;
                row.ShipVerticalVelocityMps = physics.VerticalVelocity;
                row.ShipWaveAmplitude = physics.CurrentWaveAmplitude;
                row.ShipCavityBuoyantM3 = physics.LastCavityDisplacedVolumeM3;
                row.ShipFloodedM3 = physics.LastFloodedVolumeM3;
            }

            // The carve columns use the HasShipWorldCarve flag instead of a sentinel because a
            // count of 0 is a real value; the delta is entrants minus exits, so 5 entrants and 2
            // exits give 3.
            var displacement = ship.GetBehavior<EntityBehaviorShipFluidDisplacement>();
            if (displacement != null)
            {
                row.HasShipWorldCarve = true;
                row.ShipWorldCarveCount = displacement.AppliedSet.Count;
                row.ShipWorldCarveDelta = displacement.LastEntrantCount - displacement.LastExitCount;
            }

            var world = ship.World;
            if (world != null)
            {
                row.WorldSeaLevel = world.SeaLevel;
                // Sea level minus ship Y: a sea level of 110 and a ship Y of 108.4 give 1.6, which
                // is positive when the ship origin is below sea level.
                row.ShipRelativeWaterlineY = world.SeaLevel - ship.Pos.Y;
                // A failing wind lookup leaves only the wind columns blank; the rest of the row is
                // kept.
                try
                {
                    var wind = world.BlockAccessor?.GetWindSpeedAt(ship.Pos.XYZ);
                    if (wind != null)
                    {
                        row.WindSpeedX = wind.X;
                        row.WindSpeedY = wind.Y;
                        row.WindSpeedZ = wind.Z;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Public stop entry point; when nothing is running it returns a message instead of writing
        /// a file.
        /// </summary>
        public static string StopAndWrite()
        {
            if (!IsActive) return "No trace active.";
            return StopAndWriteInternal();
        }

        /// <summary>
        /// Writes the header and the buffered rows to a CSV under the server data path, then clears
        /// the buffer and ends the trace whether or not the write succeeded, and returns a status
        /// message.
        /// </summary>
        private static string StopAndWriteInternal()
        {
            var api = serverApi;
            // Without an API there is no data path, so the rows are discarded.
            if (api == null)
            {
                IsActive = false;
                rows.Clear();
                return "Trace state corrupted (no server API ref); buffer cleared.";
            }

            string dataPath = api.GetOrCreateDataPath(Path.Combine("ModData", "rentevo", "traces"));
            // Local time to the second; the writer opens with append set to false, so an existing
            // file with the same name is overwritten.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string labelSuffix = string.IsNullOrEmpty(traceLabel) ? "" : "-" + traceLabel;
            // For player 42, ship 7 and label "calm", the name is
            // deckrider-trace-p42-s7-<stamp>-calm.csv.
            string fileName = $"deckrider-trace-p{tracePlayerId}-s{traceShipId}-{stamp}{labelSuffix}.csv";
            string filePath = Path.Combine(dataPath, fileName);
            // The count is taken here because the buffer is cleared below.
            int totalRows = rows.Count;
            try
            {
                using (var sw = new StreamWriter(filePath, false, Encoding.UTF8))
                {
                    sw.WriteLine(CsvHeader);
                    foreach (var r in rows)
                    {
                        sw.WriteLine(r);
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the rows are still dropped and the trace ends; the message carries
                // the exception type and text.
                IsActive = false;
                rows.Clear();
                return "Trace flush failed: " + ex.GetType().Name + ": " + ex.Message;
            }
            IsActive = false;
            rows.Clear();
            return $"Wrote {totalRows} trace rows to {filePath}";
        }

        /// <summary>
        /// Number of buffered rows, never more than MaxRows.
        /// </summary>
        public static int RowCount => rows.Count;

        /// <summary>
        /// Returns (-1, -1) when no trace is running, matching the ids' reset values.
        /// </summary>
        public static (long playerId, long shipId) ActiveTarget =>
            IsActive ? (tracePlayerId, traceShipId) : (-1, -1);

        /// <summary>
        /// Formats the row as one CSV line and buffers it; every number uses the invariant culture,
        /// so decimals always use a dot.
        /// </summary>
        private static void AppendRow(in TraceRow row)
        {
            var ic = CultureInfo.InvariantCulture;
            // NaN becomes an empty cell and other values get four decimals, so 12.3456789 becomes
            // "12.3457".
            string D(double v) => double.IsNaN(v) ? "" : v.ToString("F4", ic);
            // Ids below zero, such as the -1 used for no ship, become empty cells.
            string I(long v) => v >= 0 ? v.ToString(ic) : "";
            // The -1 marker becomes an empty cell, and any non-zero value other than that is
            // written as "1".
            string Tri(int v) => v < 0 ? "" : (v == 0 ? "0" : "1");
            // The order here must follow CsvHeader column for column.
            var fields = new string[]
            {
                sessionId.ToString("N", ic),
                SchemaVersion.ToString(ic),
                Qk(row.Source),
                row.ElapsedMs.ToString(ic),
                row.ServerTickMs.ToString(ic),
                I(row.ShipId),
                I(row.PlayerId),
                D(row.ShipX), D(row.ShipY), D(row.ShipZ),
                D(row.ShipPitch), D(row.ShipYaw), D(row.ShipRoll),
                D(row.ShipMotionX), D(row.ShipMotionY), D(row.ShipMotionZ),
                D(row.ShipDx), D(row.ShipDy), D(row.ShipDz),
                D(row.ShipDPitch), D(row.ShipDYaw), D(row.ShipDRoll),
                D(row.BlocksPosX), D(row.BlocksPosY), D(row.BlocksPosZ),
                D(row.PosCurrentPosDriftY),
                D(row.PlayerX), D(row.PlayerYPre), D(row.PlayerYPost), D(row.PlayerZ),
                D(row.PlayerMotionX), D(row.PlayerMotionY), D(row.PlayerMotionZ),
                Tri(row.PlayerOnGround), Tri(row.PlayerInLiquid),
                D(row.DeckTopY), D(row.SnapDelta), D(row.MaxAllowedSnap),
                Tri(row.GateMotionY), Tri(row.GateDeck), Tri(row.GateWindow),
                Tri(row.SnapFired), Qk(row.SnapFailureReason),
                Tri(row.IsStandingOn),
                D(row.StandingPivotLocalX), D(row.StandingPivotLocalY), D(row.StandingPivotLocalZ),
                row.NearbyShipCount < 0 ? "" : row.NearbyShipCount.ToString(ic),
                D(row.ShipTotalMassKg), D(row.ShipChiselMassCorrectionKg), D(row.ShipCorrectedMassKg),
                D(row.ShipComX), D(row.ShipComY), D(row.ShipComZ),
                D(row.ShipDisplacedVolumeM3), D(row.ShipChiselDisplacementCorrectionM3),
                D(row.ShipVerticalVelocityMps), D(row.ShipWaveAmplitude),
                row.WorldSeaLevel < 0 ? "" : row.WorldSeaLevel.ToString(ic),
                D(row.ShipRelativeWaterlineY),
                D(row.WindSpeedX), D(row.WindSpeedY), D(row.WindSpeedZ),
                D(row.PlayerYAtTickStart),
                D(row.ShipCavityBuoyantM3), D(row.ShipFloodedM3),
                Tri(row.PosIsEntityPos), Tri(row.ControlsTriesToMove),
                Qk(row.CarryGuardAction),
                D(row.CarryGuardDriftX), D(row.CarryGuardDriftZ),
                D(row.CarryGuardExpectedX), D(row.CarryGuardExpectedZ),
                row.HasShipWorldCarve ? row.ShipWorldCarveCount.ToString(ic) : "",
                row.HasShipWorldCarve ? row.ShipWorldCarveDelta.ToString(ic) : "",
            };
            // Values are joined with plain commas, and text fields pass through Qk without
            // quoting.
            rows.Add(string.Join(",", fields));
        }

        /// <summary>
        /// Every emit method checks this flag first; Start sets it, and only StopAndWriteInternal
        /// clears it.
        /// </summary>
        public static bool IsActive { get; private set; } = false;

        /// <summary>
        /// Written as 32 hex digits without hyphens in the first column of every row.
        /// </summary>
        private static Guid sessionId = Guid.Empty;
        /// <summary>
        /// A value of -1 means no target.
        /// </summary>
        private static long tracePlayerId = -1;
        private static long traceShipId = -1;
        private static string traceLabel = "";
        /// <summary>
        /// Holds finished CSV lines rather than TraceRow values, so the formatting cost is paid at
        /// emit time; 8192 is only the starting capacity, and the list grows up to MaxRows.
        /// </summary>
        private static readonly List<string> rows = new List<string>(8192);
        private static long startTickMs = 0;
        /// <summary>
        /// Absolute stop time; 0 disables auto-stop.
        /// </summary>
        private static long stopAtTickMs = 0;
        /// <summary>
        /// Stored by Start and used for the clock and the data path.
        /// </summary>
        private static ICoreServerAPI? serverApi = null;
        /// <summary>
        /// Server time of the last ship call that passed the dedup check; -1 lets the first call of
        /// a session through.
        /// </summary>
        private static long lastShipEmitTickMs = -1;
        /// <summary>
        /// NaN until the first ship row of a session is appended.
        /// </summary>
        private static float prevShipPitch = float.NaN;
        private static float prevShipRoll = float.NaN;

        /// <summary>
        /// Holds one row's values before formatting; NaN and negative numbers mark missing data,
        /// and HasShipWorldCarve marks whether the carve pair is present.
        /// </summary>
        private struct TraceRow
        {
            public long ElapsedMs, ServerTickMs;
            public string Source;
            public long ShipId, PlayerId;
            public bool HasShip;
            public double ShipX, ShipY, ShipZ;
            public double ShipPitch, ShipYaw, ShipRoll;
            public double ShipMotionX, ShipMotionY, ShipMotionZ;
            public double ShipDx, ShipDy, ShipDz;
            public double ShipDPitch, ShipDYaw, ShipDRoll;
            public double BlocksPosX, BlocksPosY, BlocksPosZ;
            public double PosCurrentPosDriftY;
            public bool HasPlayer;
            public double PlayerX;
            public double PlayerYPre, PlayerYPost;
            public double PlayerZ;
            public double PlayerMotionX, PlayerMotionY, PlayerMotionZ;
            public int PlayerOnGround, PlayerInLiquid;
            public double DeckTopY, SnapDelta, MaxAllowedSnap;
            public int GateMotionY, GateDeck, GateWindow, SnapFired;
            public string? SnapFailureReason;
            public int IsStandingOn;
            public double StandingPivotLocalX, StandingPivotLocalY, StandingPivotLocalZ;
            public int NearbyShipCount;
            public double ShipTotalMassKg, ShipChiselMassCorrectionKg, ShipCorrectedMassKg;
            public double ShipComX, ShipComY, ShipComZ;
            public double ShipDisplacedVolumeM3, ShipChiselDisplacementCorrectionM3;
            public double ShipVerticalVelocityMps, ShipWaveAmplitude;
            public int WorldSeaLevel;
            public double ShipRelativeWaterlineY;
            public double WindSpeedX, WindSpeedY, WindSpeedZ;
            public double PlayerYAtTickStart;
            public double ShipCavityBuoyantM3, ShipFloodedM3;
            public int PosIsEntityPos, ControlsTriesToMove;
            public string? CarryGuardAction;
            public double CarryGuardDriftX, CarryGuardDriftZ;
            public double CarryGuardExpectedX, CarryGuardExpectedZ;
            public bool HasShipWorldCarve;
            public int ShipWorldCarveCount, ShipWorldCarveDelta;

            /// <summary>
            /// Because default(TraceRow) would hold zeros that AppendRow would write as real
            /// readings, this constructor starts most fields at a missing marker instead.
            /// </summary>
            public TraceRow()
            {
                ElapsedMs = 0; ServerTickMs = 0;
                Source = "";
                ShipId = -1; PlayerId = -1;
                HasShip = false;
                ShipX = double.NaN; ShipY = double.NaN; ShipZ = double.NaN;
                ShipPitch = double.NaN; ShipYaw = double.NaN; ShipRoll = double.NaN;
                ShipMotionX = double.NaN; ShipMotionY = double.NaN; ShipMotionZ = double.NaN;
                ShipDx = double.NaN; ShipDy = double.NaN; ShipDz = double.NaN;
                ShipDPitch = double.NaN; ShipDYaw = double.NaN; ShipDRoll = double.NaN;
                BlocksPosX = double.NaN; BlocksPosY = double.NaN; BlocksPosZ = double.NaN;
                PosCurrentPosDriftY = double.NaN;
                HasPlayer = false;
                PlayerX = double.NaN;
                PlayerYPre = double.NaN; PlayerYPost = double.NaN;
                PlayerZ = double.NaN;
                PlayerMotionX = double.NaN; PlayerMotionY = double.NaN; PlayerMotionZ = double.NaN;
                PlayerOnGround = TriStateMissing; PlayerInLiquid = TriStateMissing;
                DeckTopY = double.NaN; SnapDelta = double.NaN; MaxAllowedSnap = double.NaN;
                GateMotionY = TriStateMissing; GateDeck = TriStateMissing; GateWindow = TriStateMissing; SnapFired = TriStateMissing;
                SnapFailureReason = "";
                IsStandingOn = TriStateMissing;
                StandingPivotLocalX = double.NaN; StandingPivotLocalY = double.NaN; StandingPivotLocalZ = double.NaN;
                NearbyShipCount = -1;
                ShipTotalMassKg = double.NaN; ShipChiselMassCorrectionKg = double.NaN; ShipCorrectedMassKg = double.NaN;
                ShipComX = double.NaN; ShipComY = double.NaN; ShipComZ = double.NaN;
                ShipDisplacedVolumeM3 = double.NaN; ShipChiselDisplacementCorrectionM3 = double.NaN;
                ShipVerticalVelocityMps = double.NaN; ShipWaveAmplitude = double.NaN;
                // Sea level is an int, so -1 marks it as missing, and AppendRow writes any
                // negative value as an empty cell.
                WorldSeaLevel = -1;
                ShipRelativeWaterlineY = double.NaN;
                WindSpeedX = double.NaN; WindSpeedY = double.NaN; WindSpeedZ = double.NaN;
                PlayerYAtTickStart = double.NaN;
                ShipCavityBuoyantM3 = double.NaN; ShipFloodedM3 = double.NaN;
                PosIsEntityPos = TriStateMissing; ControlsTriesToMove = TriStateMissing;
                CarryGuardAction = "";
                CarryGuardDriftX = double.NaN; CarryGuardDriftZ = double.NaN;
                CarryGuardExpectedX = double.NaN; CarryGuardExpectedZ = double.NaN;
                HasShipWorldCarve = false;
                // These zeros are written only when HasShipWorldCarve is true.
                ShipWorldCarveCount = 0; ShipWorldCarveDelta = 0;
            }
        }

        /// <summary>
        /// Turns null text fields into empty cells.
        /// </summary>
        internal static string Qk(string? v) => v ?? "";
    }
}
