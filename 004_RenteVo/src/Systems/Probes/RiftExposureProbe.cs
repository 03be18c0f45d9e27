/*
 * Tracks, per player, an unbroken run of seconds spent at low temporal stability close to a live
 * rift, and reports whether that run is long enough for the current ritual stage. OnTick asks
 * StabilityClueGate for a reading and then checks, in order, that stability is usable, that it is
 * at or below the threshold, and that a rift is close. Each failed check zeroes the stored run and
 * returns, and only a tick passing all three adds its deltaSeconds. IsThresholdMet and
 * GetProgressSummary read the same per-player value from ClueProbeState, so they show whatever the
 * last tick left. Rift proximity uses a grid of 64-block cells that is rebuilt lazily when the
 * rift collection changes, while the survey distance scans every rift directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Config;
using RenteVo.Util;

namespace RenteVo.Systems.Probes
{
    /// <summary>
    /// Continuous tick probe: counts continuous seconds spent at low temporal stability near a rift.
    /// Clue "madness-outcome" of the madness consecration ritual.
    ///
    /// The stability reading comes from <see cref="StabilityClueGate"/>: the player's own stability when the
    /// entity behavior is present, or ambient stability when the gate's fallback mode permits it.
    /// Seconds accumulate only while the effective stability is at or below
    /// <c>RiftExposureStabilityThreshold</c> plus any relax bonus and a living rift is within range;
    /// any other tick resets the continuous count.
    /// </summary>
    public class RiftExposureProbe : IClueProbe, ISurveyableProbe
    {
        private readonly RitualConfig config;
        private readonly ICoreServerAPI sapi;
        private readonly StabilityClueGate stabilityGate;
        /// <summary>
        /// Key under which the continuous run, in seconds, is stored per player in ClueProbeState.
        /// </summary>
        private const string KEY_CONT_SECONDS = "contSeconds";

        // Diagnostic counters, incremented on every tick regardless of VerboseLogging.
        // Only the matching log lines are gated on VerboseLogging.
        public long Diag_RejectNoStability;
        public long Diag_RejectAboveThreshold;
        public long Diag_RejectNoRift;
        public long Diag_Accumulated;  // bumped once per tick that actually adds seconds

        // Rift spatial hash: approximate position hash avoids a full scan per tick.
        // Rebuilt whenever the set of rifts changes or on first tick.
        private const int SpatialCellSize = 64; // 64-block cells ≈ proximity
        /// <summary>
        /// Maps a packed (cellX, cellZ) key to the live, positioned rifts whose X and Z fall in
        /// that 64x64 cell. Y is ignored, so each cell is a vertical column. It is null until the
        /// first rebuild.
        /// </summary>
        private Dictionary<long, List<Rift>> _riftSpatialHash;
        /// <summary>
        /// Starts at -1 so the count comparison in IsNearRift fails before any rebuild has
        /// happened.
        /// </summary>
        private int _cachedRiftCount = -1;
        /// <summary>
        /// Every rift present at the last rebuild, dead or alive, compared by reference.
        /// </summary>
        private HashSet<Rift> _cachedRifts;

        // One budget per verdict, so one verdict repeating every tick cannot starve the others.
        private readonly LogBudget _rejectNoStabilityBudget = new LogBudget(3, 4000L);
        private readonly LogBudget _rejectThresholdBudget   = new LogBudget(8, 4000L);
        private readonly LogBudget _rejectNoRiftBudget      = new LogBudget(8, 4000L);
        private readonly LogBudget _accumulateBudget        = new LogBudget(10, 4000L);

        public RiftExposureProbe(ICoreServerAPI sapi, RitualConfig config, StabilityClueGate stabilityGate)
        {
            this.sapi = sapi;
            this.config = config;
            this.stabilityGate = stabilityGate;
        }

        public string ClueId => "madness-outcome";
        public string RitualId => "madness-consecration";

        // Tick-driven, not crafting-event-driven.
        public bool IsInitialTrigger => false;
        public bool RequiresTick => true;

        /// <summary>
        /// The rift lookup runs only for ticks that passed both stability checks, apart from the
        /// hint path for ambient readings above the threshold.
        /// </summary>
        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            var uid = player.PlayerUID;
            var reading = this.stabilityGate.GetReading(player);
            bool verbose = config.VerboseLogging;

            if (!reading.HasOwn && !reading.UseAmbient)
            {
                // Own stability absent and ambient unusable under the active mode.
                Diag_RejectNoStability++;
                if (verbose)
                {
                    // A verdict other than Emit or Announce writes nothing, but the counter above
                    // has already been incremented either way.
                    switch (_rejectNoStabilityBudget.Next())
                    {
                        case LogVerdict.Emit:
                            ModLog.Debug(sapi.Logger, $"[RA:clue/riftprobe] {player.PlayerName}: REJECT stability behavior absent");
                            break;
                        case LogVerdict.Announce:
                            ModLog.Debug(sapi.Logger, "[RA:clue/riftprobe] 'stability behavior absent' budget spent; further occurrences counted only in Diag_RejectNoStability.");
                            break;
                    }
                }
                // Zeroing the run, rather than just skipping it, is what keeps the count
                // continuous: one tick without a usable reading restarts the run from 0.
                state.Set(uid, KEY_CONT_SECONDS, 0.0);
                return;
            }

            // Example: a threshold of 0.2 with a relax bonus of 0.05 gives 0.25. A reading of 0.25
            // passes, and 0.26 is rejected, because the test is strictly greater-than.
            float effectiveThreshold = config.RiftExposureStabilityThreshold + stabilityGate.ThresholdRelaxBonus;
            if (reading.Effective > effectiveThreshold)
            {
                Diag_RejectAboveThreshold++;
                if (verbose)
                {
                    switch (_rejectThresholdBudget.Next())
                    {
                        case LogVerdict.Emit:
                            ModLog.Debug(sapi.Logger,
                                $"[RA:clue/riftprobe] {player.PlayerName}: " +
                                $"REJECT stab {reading.Effective:F3} > threshold {effectiveThreshold:F3} " +
                                $"[{reading.Describe()}]");
                            break;
                        case LogVerdict.Announce:
                            ModLog.Debug(sapi.Logger,
                                $"[RA:clue/riftprobe] 'stability above threshold' budget spent; " +
                                $"this is the steady-state verdict for anyone not standing at a rift, so " +
                                $"further occurrences are counted only in Diag_RejectAboveThreshold.");
                            break;
                    }
                }
                // The player is standing at a rift on a stable world: tell them once per session.
                if (reading.UseAmbient && IsNearRift(player))
                {
                    // IsNearRift is only evaluated when ambient stability is the effective source.
                    // The gate remembers the (player, clue) pair, so repeated ticks send this chat
                    // line at most once until that player disconnects.
                    stabilityGate.TrySendStableWorldHint(player, ClueId, "rentevo:cluehint-worldholdsfirm-rift");
                }
                state.Set(uid, KEY_CONT_SECONDS, 0.0);
                return;
            }

            double stab = reading.Effective;

            // Must be near a rift
            if (!IsNearRift(player))
            {
                Diag_RejectNoRift++;
                if (verbose)
                {
                    switch (_rejectNoRiftBudget.Next())
                    {
                        case LogVerdict.Emit:
                            ModLog.Debug(sapi.Logger,
                                $"[RA:clue/riftprobe] {player.PlayerName}: " +
                                $"REJECT no rift within {config.RiftExposureProximityBlocks} blocks");
                            break;
                        case LogVerdict.Announce:
                            ModLog.Debug(sapi.Logger,
                                $"[RA:clue/riftprobe] 'no rift in range' budget spent; further occurrences counted only in Diag_RejectNoRift.");
                            break;
                    }
                }
                state.Set(uid, KEY_CONT_SECONDS, 0.0);
                return;
            }

            // Adds real seconds from deltaSeconds, not game hours. The value state.Add returns is
            // what the log reports as the running total.
            double hours = state.Add(uid, KEY_CONT_SECONDS, deltaSeconds);
            Diag_Accumulated++;
            if (verbose)
            {
                switch (_accumulateBudget.Next())
                {
                    case LogVerdict.Emit:
                        ModLog.Debug(sapi.Logger,
                            $"[RA:clue/riftprobe] {player.PlayerName}: " +
                            $"ACCUMULATE +{deltaSeconds:F1}s -> {hours:F1}s " +
                            $"(stab={stab:F3}, src={reading.Source})");
                        break;
                    case LogVerdict.Announce:
                        ModLog.Debug(sapi.Logger,
                            $"[RA:clue/riftprobe] ACCUMULATE budget of {_accumulateBudget.Budget} " +
                            $"lines spent; running total stays visible in Diag_Accumulated and in " +
                            $"GetProgressSummary (/ra probe trace madness-outcome).");
                        break;
                }
            }
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            var uid = player.PlayerUID;
            double contSeconds = state.Get(uid, KEY_CONT_SECONDS, 0.0);
            // Stage 0 uses the first-step requirement and any other stage uses the second.
            // Example: with 30 and 60 configured, a run of 45 seconds meets stage 0 but not stage
            // 1.
            float requiredSeconds = currentActionStages == 0 ? config.RiftExposureFirstStepSeconds : config.RiftExposureSecondStepSeconds;
            return contSeconds >= requiredSeconds;
        }

        public void ResetProgress(string playerUid, ClueProbeState state)
        {
            // Clears every value this probe's state holds for the player, not only the
            // continuous-seconds key.
            state.ResetPlayer(playerUid);
        }

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            double s = state.Get(playerUid, KEY_CONT_SECONDS, 0.0);
            // Both requirements are shown because the summary is not given the current stage.
            return $"{s:F1}s (need {config.RiftExposureFirstStepSeconds}s/{config.RiftExposureSecondStepSeconds}s)";
        }

        // ── Private helpers ─────────────────────────────────────────────────────

        private bool IsNearRift(IServerPlayer player)
        {
            var modSys = sapi.ModLoader.GetModSystem<ModSystemRifts>(true);
            // Without the rift mod system, or with no rifts at all, nothing counts as near, so
            // OnTick resets the run.
            if (modSys == null) return false;
            var rifts = modSys.riftsById;
            if (rifts == null || rifts.Count == 0) return false;

            // Rebuild spatial hash if the set of rifts changed.
            if (_riftSpatialHash == null || rifts.Count != _cachedRiftCount || !RiftsUnchanged(rifts))
            {
                // The count check catches additions and removals. RiftsUnchanged catches a rift
                // replaced by another object while the count stays the same. A cached rift's Size
                // or position changing does not trigger a rebuild.
                RebuildRiftSpatialHash(rifts);
            }

            Vec3d playerPos = player.Entity.Pos.XYZ;
            // Distances are compared squared so no square root is needed. Example: a proximity of
            // 16 blocks gives 256.
            double proximityThresholdSq = config.RiftExposureProximityBlocks * config.RiftExposureProximityBlocks;

            // Check current cell and 8 neighbors
            int playerCellX = FloorDiv((int)Math.Floor(playerPos.X), SpatialCellSize);
            int playerCellZ = FloorDiv((int)Math.Floor(playerPos.Z), SpatialCellSize);

            // Only the player's cell and its eight neighbours are examined. Rifts in cells further
            // than one step away in X or Z are never tested against the proximity radius.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    long cellKey = PackCellKey(playerCellX + dx, playerCellZ + dz);
                    if (_riftSpatialHash.TryGetValue(cellKey, out var cellRifts))
                    {
                        foreach (var rift in cellRifts)
                        {
                            // A rift can die after the last rebuild without causing a rebuild, so
                            // dead rifts are filtered again here.
                            if (rift.Size <= 0f) continue; // Dead rift — skip
                            // The distance is three-dimensional, so Y counts here even though the
                            // cell lookup ignored it.
                            double distSq = playerPos.SquareDistanceTo(rift.Position);
                            if (distSq <= proximityThresholdSq)
                                return true;
                        }
                    }
                }
            }

            return false;
        }

        private void RebuildRiftSpatialHash(Dictionary<int, Rift> rifts)
        {
            // The initial capacity is a quarter of the rift count, at least 8. It only pre-sizes
            // the dictionary.
            _riftSpatialHash = new Dictionary<long, List<Rift>>(Math.Max(8, rifts.Count / 4));
            foreach (var rift in rifts.Values)
            {
                if (rift.Size <= 0f) continue; // Dead rift — skip
                // Rifts without a position stay out of the grid, but they still enter _cachedRifts
                // below.
                if (rift.Position == null) continue;

                int cellX = FloorDiv((int)Math.Floor(rift.Position.X), SpatialCellSize);
                int cellZ = FloorDiv((int)Math.Floor(rift.Position.Z), SpatialCellSize);
                long key = PackCellKey(cellX, cellZ);

                if (!_riftSpatialHash.TryGetValue(key, out var list))
                {
                    list = new List<Rift>(2);
                    _riftSpatialHash[key] = list;
                }
                list.Add(rift);
            }
            _cachedRiftCount = rifts.Count;
            // The cache holds every rift, including dead and unpositioned ones, so their presence
            // alone never forces another rebuild.
            _cachedRifts = new HashSet<Rift>(rifts.Values);
        }

        private bool RiftsUnchanged(Dictionary<int, Rift> rifts)
        {
            // Before the first rebuild there is no cache, which forces a rebuild.
            if (_cachedRifts == null) return false;
            foreach (var rift in rifts.Values)
            {
                // Any current rift missing from the cache means the collection has changed since
                // the last rebuild.
                if (!_cachedRifts.Contains(rift)) return false;
            }
            return true;
        }

        private static int FloorDiv(int n, int d)
        {
            int q = n / d;
            // C# division truncates toward zero, so this step corrects it to floor division.
            // Example: -1 / 64 gives 0, the signs differ, and 0 * 64 != -1, so q becomes -1.
            // Without it, blocks -63 through 63 would all share cell 0.
            if ((n ^ d) < 0 && q * d != n) q--;
            return q;
        }

        /// <summary>
        /// X goes in the high 32 bits and Z in the low 32 bits. The uint cast stops a negative Z
        /// from sign-extending over X: cellX 1 and cellZ -1 give 0x00000001FFFFFFFF.
        /// </summary>
        private static long PackCellKey(int cellX, int cellZ)
            => ((long)cellX << 32) | (uint)cellZ;

        // ── Guide-book survey surface (display only) ────────────────────────────
        public bool SurveysStage(int currentActionStage) => true;

        public IReadOnlyList<SurveyReading> GetSurveyReadings(IServerPlayer player, IWorldAccessor world)
        {
            // Reports the straight-line distance to the nearest live rift, unaffected by the
            // proximity setting. It reports nothing when there is no such rift.
            float? nearestRift = NearestRiftDistanceBlocks(player);
            if (!nearestRift.HasValue)
                return Array.Empty<SurveyReading>();
            return new[]
            {
                new SurveyReading("rentevo:survey-madness-outcome-riftdistance",
                    nearestRift.Value)
            };
        }

        /// <summary>
        /// Scans all rifts instead of the grid, so rifts beyond the neighbouring cells still count
        /// here.
        /// </summary>
        private float? NearestRiftDistanceBlocks(IServerPlayer player)
        {
            var modSys = sapi.ModLoader.GetModSystem<ModSystemRifts>(true);
            var rifts = modSys?.riftsById;
            if (rifts == null || rifts.Count == 0) return null;

            Vec3d playerPos = player.Entity.Pos.XYZ;
            double minSq = double.MaxValue;
            foreach (var rift in rifts.Values)
            {
                if (rift.Size <= 0f) continue;
                if (rift.Position == null) continue;
                double distSq = playerPos.SquareDistanceTo(rift.Position);
                if (distSq < minSq) minSq = distSq;
            }
            // minSq is still MaxValue only when every rift was dead or had no position.
            if (minSq == double.MaxValue) return null;
            return (float)Math.Sqrt(minSq);
        }
    }
}
