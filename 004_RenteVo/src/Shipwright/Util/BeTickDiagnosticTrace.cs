/*
 * Collects block-entity sample reads into an in-memory CSV buffer between Start and StopAndWrite,
 * all held in static state shared by every caller. Start resets the filters and the buffer.
 * EmitSampleRead filters each read by ship, class and random sampling and appends one row.
 * StopAndWrite writes a header plus the rows to a timestamped file and empties the buffer. A timed
 * trace ends on the first read after its deadline, not on a timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Block-entity tick diagnostics for ships: while active, every climate, rain-map and sky
    /// exposure read a block entity makes through MiniDimSampleHelper is buffered as a row (which
    /// position was asked, which world position answered, and what came back), and written as CSV
    /// under ModData/rentevo/traces on stop. Same life cycle as the other ship traces.
    /// </summary>
    public static class BeTickDiagnosticTrace
    {
        public const int SchemaVersion = 1;
        public static bool IsActive { get; private set; }
        public static int RowCount => rows.Count;

        private static ICoreServerAPI serverApi;
        private static Guid sessionId;
        /// <summary>
        /// Elapsed-milliseconds deadline; 0 means the trace runs until StopAndWrite is called.
        /// </summary>
        private static long stopAtTickMs;
        /// <summary>
        /// -1 means no ship filter; the player id only feeds the file name.
        /// </summary>
        private static long tracePlayerId = -1L, traceShipId = -1L;
        private static double sampleRate = 1.0;
        private static string classFilter, traceLabel = "";
        private static readonly Random rand = new Random();
        private static readonly List<string> rows = new List<string>();

        public static string Start(ICoreServerAPI api, long playerId, long shipId, double durationSeconds, double sampleFraction, string beClassFilter, string label = "")
        {
            // Starting while a trace is active first writes the old buffer, and that outcome is
            // appended to the returned message.
            string supersedeNote = IsActive ? " (auto-flushed prior trace to " + StopAndWrite() + ")" : "";
            serverApi = api;
            sessionId = Guid.NewGuid();
            tracePlayerId = playerId;
            traceShipId = shipId;
            // A fraction outside 0 to 1 is clamped, so 1.5 keeps every read and -0.2 keeps none.
            sampleRate = Math.Clamp(sampleFraction, 0, 1);
            classFilter = beClassFilter;
            traceLabel = label ?? "";
            rows.Clear();
            // For example, 30 seconds started at elapsed 12,000 ms stops after 42,000 ms; a zero
            // or negative duration leaves the deadline at 0.
            stopAtTickMs = durationSeconds > 0 ? api.World.ElapsedMilliseconds + (long)(durationSeconds * 1000.0) : 0;
            IsActive = true;
            return "Started betick trace for player " + playerId + ", ship " + shipId +
                ", duration " + (durationSeconds > 0 ? durationSeconds.ToString("F1", CultureInfo.InvariantCulture) + "s" : "no auto-stop") +
                " [session " + sessionId.ToString("N") + " schema v" + SchemaVersion + "]." + supersedeNote;
        }

        /// <summary>One sample read by a block entity; ignored unless active, in the filter and sampled.</summary>
        public static void EmitSampleRead(string beClass, int beId, string kind, BlockPos bePos, Vec3d samplePos,
            ClimateCondition climate, float? light, int? rainMapY, bool? skyExposed, long shipId)
        {
            if (!IsActive || serverApi == null) return;
            long now = serverApi.World.ElapsedMilliseconds;
            // The deadline is checked only here, so a finished trace is written by the first read
            // that arrives after it.
            if (stopAtTickMs > 0 && now > stopAtTickMs) { StopAndWrite(); return; }
            // A -1 on either side disables the ship filter.
            if (traceShipId >= 0 && shipId >= 0 && shipId != traceShipId) return;
            if (!string.IsNullOrEmpty(classFilter) && beClass != classFilter) return;
            // At rate 1 the random draw is skipped; at 0.25 each read is kept with one-in-four
            // odds.
            if (sampleRate < 1 && rand.NextDouble() >= sampleRate) return;
            var inv = CultureInfo.InvariantCulture;
            // The 18 fields follow the header order in StopAndWrite. A null position leaves its
            // three fields empty, since string.Join writes null as empty.
            rows.Add(string.Join(",", new[] {
                sessionId.ToString("N"), SchemaVersion.ToString(inv), now.ToString(inv), shipId.ToString(inv), beClass ?? "",
                beId.ToString(inv), kind ?? "", bePos?.X.ToString(inv), bePos?.Y.ToString(inv), bePos?.Z.ToString(inv),
                samplePos?.X.ToString("F2", inv), samplePos?.Y.ToString("F2", inv), samplePos?.Z.ToString("F2", inv),
                climate?.Temperature.ToString("F2", inv) ?? "", climate?.Rainfall.ToString("F2", inv) ?? "",
                light?.ToString("F2", inv) ?? "", rainMapY?.ToString(inv) ?? "", skyExposed == null ? "" : skyExposed.Value ? "1" : "0" }));
        }

        public static string StopAndWrite()
        {
            if (!IsActive) return "No betick trace is active.";
            // Cleared before writing, so later reads are ignored until the next Start.
            IsActive = false;
            if (serverApi == null) { rows.Clear(); return "Trace state corrupted (no server API ref); buffer cleared."; }
            string dir = serverApi.GetOrCreateDataPath(Path.Combine("ModData", "rentevo", "traces"));
            string labelSuffix = string.IsNullOrEmpty(traceLabel) ? "" : "-" + traceLabel;
            string path = Path.Combine(dir, "betick-trace-p" + tracePlayerId + "-s" + traceShipId + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + labelSuffix + ".csv");
            // The count is taken before the buffer is cleared so the message reports what was
            // written; the buffer is emptied on both success and failure.
            int written = rows.Count;
            try
            {
                var sb = new StringBuilder("session_id,schema_version,real_time_ms,ship_id,be_class,be_id,kind,be_x,be_y,be_z,sample_x,sample_y,sample_z,temperature,rainfall,light,rainmap_y,sky_exposed\n");
                foreach (var r in rows) sb.AppendLine(r);
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                rows.Clear();
                return "Betick trace write failed: " + ex.GetType().Name + ": " + ex.Message;
            }
            rows.Clear();
            return "Wrote " + written + " betick rows to " + path;
        }
    }
}
