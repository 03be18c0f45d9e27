/*
 * Tracks how long each online player's view direction stays on a constellation in the night sky,
 * and turns a long enough gaze into one witness report per constellation per night. The
 * constructor registers OnServerTick at the configured interval. Each tick first checks for a
 * night change, then TickPlayer rebuilds the shared sky matrix for that player's latitude and
 * passes the look vector to AccumulatePass and, for players who opted in, to EmitTrace. Progress
 * lives in _accumulators keyed by (uid, code); a completed dwell moves its key into
 * _reportedTonight through CompleteWitness, which works out zenith, darkness and moon conditions
 * and hands them to the witness store when one exists. The matrix and direction scratch buffers
 * are shared by every player and pass, so each pass must build the matrix before asking for
 * constellation directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenteVo.Config;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Celestial
{
    /// <summary>
    /// The witness detector. On every probe tick, for each online player and
    /// each candidate constellation, it checks that the constellation is
    /// comfortably risen and that the player's look vector lies within the
    /// constellation's own angular radius plus a config margin. Dwell is
    /// accumulated with a grace window; a completed dwell is reported to the
    /// witness store when one is wired, otherwise it is suppressed (logged
    /// once). Per-player trace whispers are available for diagnosis.
    /// </summary>
    public sealed class AstralWitnessProbe : IDisposable
    {
        /// <summary>The calibration def is never a candidate for witness dwell.</summary>
        private const string CalibrationCode = "calibration";

        /// <summary>Daylight strength at or below which the night counts as full dark.</summary>
        private const float FullDarkDaylightMax = 0.15f;

        /// <summary>Hitches must not fast-forward dwell: one step is capped at this.</summary>
        private const double MaxTickSeconds = 1.0;

        private readonly ICoreServerAPI _sapi;
        /// <summary>
        /// Handle returned by RegisterGameTickListener; Dispose needs it to stop the tick.
        /// </summary>
        private long _tickListenerId;
        /// <summary>
        /// Makes Dispose run only once, and makes OnServerTick return early once the probe is
        /// disposed.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Limits the "no store" info line to once per probe instance; the per-witness debug line
        /// is still written every time.
        /// </summary>
        private bool _suppressedRegistrationLogged;

        /// <summary>Live gaze progress per (player uid, constellation code).</summary>
        private readonly Dictionary<(string Uid, string Code), DwellAccumulator> _accumulators
            = new Dictionary<(string, string), DwellAccumulator>();

        /// <summary>(uid, code) pairs that already completed a witness this night:
        /// accumulation stops until the night rolls.</summary>
        private readonly HashSet<(string Uid, string Code)> _reportedTonight
            = new HashSet<(string, string)>();

        /// <summary>Players currently watching the probe's live trace whispers.</summary>
        private readonly HashSet<string> _traceUids = new HashSet<string>();

        /// <summary>
        /// Night that the per-night state belongs to; int.MinValue is a sentinel that the first
        /// tick's night id replaces, clearing the still-empty maps.
        /// </summary>
        private int _currentNightId = int.MinValue;

        // Scratch, reused across ticks and players — no per-tick allocation.
        private readonly float[] _matScratch = Mat4f.Create();
        /// <summary>
        /// Filled together with _matScratch by SkyMath.BuildSkyMatrix; the probe itself never reads
        /// it.
        /// </summary>
        private readonly float[] _axisScratch = new float[3];
        /// <summary>
        /// Handed to every SkyMath.WorldDirOf call, which is why EmitTrace copies the nearest
        /// direction into plain floats instead of keeping the returned vector.
        /// </summary>
        private readonly Vec3f _dirScratch = new Vec3f();

        /// <summary>Process-wide toggle: stops accumulation only (tracers keep
        /// working so a diagnostic always has a way out).</summary>
        public static bool RuntimeEnabled = true;

        public AstralWitnessProbe(ICoreServerAPI sapi)
        {
            // A null API fails here at construction rather than on the first tick.
            _sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));

            // Clamps the interval to at least 50 ms, so a configured 0 or 10 still ticks every 50
            // ms. The value is read once: a later ProbeTickMs change does not re-register the
            // listener.
            int tickMs = Math.Max(50, RenteVoModSystem.Config.AstralWitness.ProbeTickMs);
            _tickListenerId = _sapi.Event.RegisterGameTickListener(OnServerTick, tickMs);
            // Subscribed so a leaving player's accumulators, latches and trace flag do not linger
            // until the night rolls.
            _sapi.Event.PlayerDisconnect += OnPlayerDisconnect;

            AstralWitnessConfig config = RenteVoModSystem.Config.AstralWitness;
            // Logs the config as read here; the tick re-reads RenteVoModSystem.Config each time,
            // so later margin edits apply at once and dwell or grace edits apply to accumulators
            // created afterwards.
            ModLog.Info(_sapi.Logger,
                $"[RA Astral] Witness probe armed (tick {tickMs} ms, dwell {config.GazeDwellSeconds:0.#} s, grace {config.GazeGraceSeconds:0.#} s, "
                + $"cone margin {config.GazeMarginDeg:0.#} deg, enabled {config.Enabled}).");
        }

        public void Dispose()
        {
            // The guard makes a second Dispose a no-op, so the listener is never unregistered
            // twice.
            if (_disposed) return;
            _disposed = true;

            // Stops ticks first, then detaches the disconnect handler, then drops all in-memory
            // state.
            _sapi.Event.UnregisterGameTickListener(_tickListenerId);
            _sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
            _accumulators.Clear();
            _reportedTonight.Clear();
            _traceUids.Clear();
        }

        /// <summary>Drops all in-memory state of a leaving player.</summary>
        void OnPlayerDisconnect(IServerPlayer byPlayer)
        {
            string uid = byPlayer.PlayerUID;
            _traceUids.Remove(uid);
            RemoveAllFor(uid, _accumulators);
            // Dropping the latches means a player who rejoins during the same night can witness
            // the same constellation again.
            _reportedTonight.RemoveWhere(k => k.Uid == uid);
        }

        /// <summary>
        /// Clears probe latches for one player. code null = every code;
        /// a real code clears that one constellation only. Returns how many
        /// night latches were dropped.
        /// </summary>
        public int ClearNightLatches(string playerUid, string code = null)
        {
            // A null or empty uid clears nothing and reports 0.
            if (string.IsNullOrEmpty(playerUid)) return 0;
            if (code == null)
            {
                // Accumulators are dropped too, but only the removed latches count toward the
                // return value.
                RemoveAllFor(playerUid, _accumulators);
                return _reportedTonight.RemoveWhere(k => k.Uid == playerUid);
            }

            // Normalises to trimmed lower case before building the key, so " Hunter " and "hunter"
            // hit the same entry. Keys only match if codes were stored in lower case. A blank code
            // becomes an empty string and matches only a key whose code is empty.
            string codeLower = code.Trim().ToLowerInvariant();
            _accumulators.Remove((playerUid, codeLower));
            // Returns 1 only if the pair had already completed tonight; removing just its
            // accumulator reports 0.
            return _reportedTonight.Remove((playerUid, codeLower)) ? 1 : 0;
        }

        private static void RemoveAllFor<T>(string uid, Dictionary<(string Uid, string Code), T> map)
        {
            // Keys are collected first because removing from a Dictionary while enumerating its
            // Keys throws InvalidOperationException. The list is allocated only on the first
            // match, so a player with no entries costs no allocation.
            List<(string, string)> doomed = null;
            foreach ((string Uid, string Code) key in map.Keys)
            {
                if (key.Uid != uid) continue;
                (doomed ?? (doomed = new List<(string, string)>())).Add(key);
            }
            if (doomed == null) return;
            foreach ((string, string) key in doomed) map.Remove(key);
        }

        private void OnServerTick(float dt)
        {
            // A tick that fires after Dispose does nothing.
            if (_disposed) return;

            AstralWitnessConfig config = RenteVoModSystem.Config.AstralWitness;
            IGameCalendar calendar = _sapi.World.Calendar;
            // Without a calendar there is no night id and no sky, so the whole tick is skipped.
            if (calendar == null) return;

            // Night rollover is checked before the enabled test, so stale progress and latches are
            // dropped even while probes are off.
            int nightId = AstralNights.NightIdOf(calendar.TotalDays);
            if (nightId != _currentNightId)
            {
                // New night: drop all per-night state.
                _currentNightId = nightId;
                _accumulators.Clear();
                _reportedTonight.Clear();
            }

            bool probesRunning = config.Enabled && RuntimeEnabled;
            // Skips the player loop only when nothing could happen: no accumulation, no tracer to
            // whisper to and no live accumulator.
            if (!probesRunning && _traceUids.Count == 0 && _accumulators.Count == 0)
            {
                return;
            }

            // Caps one step at MaxTickSeconds: after a 3.5 s server stall dt is 3.5, but dwell and
            // grace move by only 1.0 s.
            double step = Math.Min((double)dt, MaxTickSeconds);

            foreach (IPlayer player in _sapi.World.AllOnlinePlayers)
            {
                // Only fully joined server players with a spawned entity are probed; the others
                // keep their state untouched this tick.
                if (player is not IServerPlayer serverPlayer) continue;
                if (serverPlayer.ConnectionState != EnumClientState.Playing) continue;
                if (serverPlayer.Entity == null) continue;

                TickPlayer(serverPlayer, config, calendar, probesRunning, step);
            }
        }

        private void TickPlayer(
            IServerPlayer player,
            AstralWitnessConfig config,
            IGameCalendar calendar,
            bool accumulationOn,
            double step)
        {
            string uid = player.PlayerUID;
            EntityPos pos = player.Entity.Pos;
            bool tracing = _traceUids.Contains(uid);

            IAstralWitnessStore store = RenteVoModSystem.WitnessStore;
            bool storePresent = store != null;
            // Asked once per player per tick; it is null when no store is wired.
            IReadOnlyCollection<string> revealed = store?.GetRevealedTonight(player);
            // With a store, something must be revealed tonight for this player. Without one, any
            // loaded def counts, including the calibration def that CandidateCodes later skips.
            bool anyRevealed = storePresent
                ? revealed is { Count: > 0 }
                : ConstellationRegistry.All.Count > 0;

            float daylight = calendar.GetDayLightStrength(pos.X, pos.Z);
            // Darkness is sampled at the player's X/Z and compared with the config threshold;
            // ComputeConditions uses a separate fixed 0.15 for FullDark.
            bool nightOk = daylight <= (float)config.NightDaylightMax;

            // Accumulate when something can be witnessed and either the night
            // is dark enough or gaze progress is still live.
            bool hasLiveAccumulators = HasLiveAccumulators(uid);
            // hasLiveAccumulators keeps the pass running after the sky turns too bright. inCone
            // then fails for every candidate, so live accumulators receive out-of-cone time and
            // are removed once idle instead of freezing until the night rolls.
            bool doAccumulate = accumulationOn && anyRevealed && (nightOk || hasLiveAccumulators);

            // Neither accumulating nor tracing, so the sky matrix is not built at all.
            if (!doAccumulate && !tracing) return;

            // Must run before AccumulatePass and EmitTrace, because both read _matScratch through
            // WorldDirOf. It depends on the calendar and the player's Z, so it is rebuilt per
            // player.
            SkyMath.BuildSkyMatrix(calendar, pos.Z, _matScratch, _axisScratch);
            Vec3f look = ResolveLookVector(pos);

            if (doAccumulate)
            {
                AccumulatePass(player, uid, look, revealed, storePresent, nightOk, accumulationOn, daylight, config, step);
            }

            if (tracing)
            {
                // Runs after accumulation, so the whispered dwell and "done tonight" reflect this
                // tick's step.
                EmitTrace(player, pos, look, revealed, storePresent, nightOk, daylight, config);
            }
        }

        private void AccumulatePass(
            IServerPlayer player,
            string uid,
            Vec3f look,
            IReadOnlyCollection<string> revealed,
            bool storePresent,
            bool nightOk,
            bool accumulationOn,
            float daylight,
            AstralWitnessConfig config,
            double step)
        {
            foreach (string code in CandidateCodes(revealed, storePresent))
            {
                ConstellationDef def = ConstellationRegistry.Get(code);
                // A candidate code without a loaded def is skipped.
                if (def == null) continue;
                // A latched pair gets no accumulation at all until the night rolls or
                // ClearNightLatches drops it.
                if (_reportedTonight.Contains((uid, code))) continue;

                Vec3f worldDir = SkyMath.WorldDirOf(
                    _matScratch,
                    def.CenterDir[0], def.CenterDir[1], def.CenterDir[2],
                    _dirScratch);

                // EmitTrace uses the same 0.25 as a y component threshold; asin(0.25) is about
                // 14.5 degrees of altitude.
                bool risen = SkyMath.IsComfortablyRisen(worldDir, 0.25f);

                // The constellation's own radius is widened by the margin: a def with
                // MaxStarAngleDeg 12 and GazeMarginDeg 5 gives a cone of 17 degrees.
                float cone = def.MaxStarAngleDeg + (float)config.GazeMarginDeg;
                // Too bright or not risen counts as out of cone, so grace runs down rather than
                // progress pausing.
                bool inCone = accumulationOn
                              && nightOk
                              && risen
                              && AstralGazeMath.InCone(
                                  look.X, look.Y, look.Z,
                                  worldDir.X, worldDir.Y, worldDir.Z,
                                  cone);

                (string Uid, string Code) key = (uid, code);
                if (inCone)
                {
                    if (!_accumulators.TryGetValue(key, out DwellAccumulator accumulator))
                    {
                        // A new accumulator takes dwell and grace from the current config; entries
                        // already live keep the targets they were created with.
                        accumulator = new DwellAccumulator(config.GazeDwellSeconds, config.GazeGraceSeconds);
                    }
                    accumulator.AddInCone(step);

                    // On completion the entry is removed before CompleteWitness latches the pair,
                    // so one gaze cannot complete twice in a night.
                    if (accumulator.Completed)
                    {
                        _accumulators.Remove(key);
                        CompleteWitness(player, code, def, daylight, simulated: false);
                    }
                    else
                    {
                        // Written back each step, which also inserts a freshly created
                        // accumulator; if DwellAccumulator is a value type, this is what keeps the
                        // change, since TryGetValue returns a copy.
                        _accumulators[key] = accumulator;
                    }
                }
                else if (_accumulators.TryGetValue(key, out DwellAccumulator accumulator))
                {
                    // Out of cone, only existing progress is touched; no accumulator is created
                    // for a look that never entered the cone.
                    accumulator.AddOutOfCone(step);
                    // Dropped once idle, so HasLiveAccumulators stops keeping this player's pass
                    // alive in daylight.
                    if (accumulator.IsIdle)
                    {
                        _accumulators.Remove(key);
                    }
                    else
                    {
                        _accumulators[key] = accumulator;
                    }
                }
            }
        }

        /// <summary>The store's tonight-revealed pool when a store is wired;
        /// otherwise every loaded non-calibration def.</summary>
        private static IEnumerable<string> CandidateCodes(IReadOnlyCollection<string> revealed, bool storePresent)
        {
            // Lazy iterator. The store branch yields the list as given, without skipping the
            // calibration code, and a null list yields nothing.
            if (storePresent)
            {
                if (revealed == null) yield break;
                foreach (string code in revealed) yield return code;
                yield break;
            }

            foreach (KeyValuePair<string, ConstellationDef> entry in ConstellationRegistry.All)
            {
                // Calibration is excluded only in the no-store branch.
                if (entry.Key == CalibrationCode) continue;
                yield return entry.Key;
            }
        }

        /// <summary>The look vector used for the probe's own decisions,
        /// built from the entity's pitch and yaw.</summary>
        private static Vec3f ResolveLookVector(EntityPos pos)
        {
            // Uses body Pitch/Yaw, not HeadPitch/HeadYaw; EmitTrace reports this direction as
            // A-body beside the head-based ones.
            return EntityPos.GetViewVector(pos.Pitch, pos.Yaw);
        }

        private void CompleteWitness(
            IServerPlayer player,
            string code,
            ConstellationDef def,
            float daylight,
            bool simulated)
        {
            string uid = player.PlayerUID;
            // The latch is set first and whether or not a store exists, so a suppressed completion
            // still ends gaze tracking for that pair tonight.
            _reportedTonight.Add((uid, code));
            // Latitude comes from the player's Z; daylight is the value already sampled by the
            // caller.
            WitnessConditions conditions = ComputeConditions(def, player.Entity.Pos.Z, daylight);
            string simTag = simulated ? " [SIMULATED]" : "";
            IAstralWitnessStore store = RenteVoModSystem.WitnessStore;

            if (store == null)
            {
                if (!_suppressedRegistrationLogged)
                {
                    _suppressedRegistrationLogged = true;
                    ModLog.Info(_sapi.Logger,
                        "[RA Astral] Witness dwell completed but no witness store is wired (AW-C not landed) -- "
                        + "registrations are suppressed. Gaze detection keeps running; logging this once.");
                }
                ModLog.Debug(_sapi.Logger, $"[RA Astral] Witness SUPPRESSED (no store){simTag}: {player.PlayerName} -> '{code}' conditions={conditions}.");
            }
            else
            {
                // The probe only passes the conditions on; whether they earn credit is left to the
                // store.
                store.RegisterWitness(player, code, conditions);
                ModLog.Debug(_sapi.Logger,
                    $"[RA Astral] Witness reported{simTag}: {player.PlayerName} -> "
                    + $"'{code}' conditions={conditions} (store judges credit).");
            }

            // Only players with trace on get a chat confirmation, and simulated completions carry
            // the tag.
            if (_traceUids.Contains(uid))
            {
                player.SendMessage(
                    GlobalConstants.GeneralChatGroup,
                    $"[witness] dwell complete: '{code}' conditions={conditions}{simTag}"
                    + (store == null ? " (store absent -- suppressed)" : ""),
                    EnumChatType.Notification);
            }
        }

        /// <summary>
        /// The conditions this stage evaluates: NearZenith, FullDark and
        /// CrescentMoon.
        /// </summary>
        private WitnessConditions ComputeConditions(ConstellationDef def, double playerZ, float daylight)
        {
            WitnessConditions conditions = WitnessConditions.None;

            // NearZenith: the constellation's current altitude is close enough
            // to the highest altitude it reaches around the pole.
            IGameCalendar calendar = _sapi.World.Calendar;
            // Current rotation of the sky, the phase at which the altitude wave is read below.
            float sidereal = SkyMath.SiderealAngle(calendar);
            // Pole tilt from the latitude at the player's Z. The axis built below is (0, -sin θ,
            // cos θ), a unit vector in the Y-Z plane.
            float poleTheta = SkyMath.PoleTheta((float)calendar.OnGetLatitude(playerZ));
            float axisY = -GameMath.Sin(poleTheta);
            float axisZ = GameMath.Cos(poleTheta);
            // Models how the constellation centre's altitude varies as the sky turns about that
            // axis.
            AltitudeWave wave = AltitudeWave.FromAxisDir(0f, axisY, axisZ,
                def.CenterDir[0], def.CenterDir[1], def.CenterDir[2]);

            // A positive peak is required, so a constellation that never rises is never
            // NearZenith. For example, a fraction of 0.8 and a MaxAltitude of 0.9 need a current
            // altitude of at least 0.72.
            if (wave.MaxAltitude > 0f
                && wave.AltitudeAt(sidereal) >= (float)RenteVoModSystem.Config.AstralWitness.NearZenithFraction * wave.MaxAltitude)
            {
                conditions |= WitnessConditions.NearZenith;
            }

            // Uses the fixed constant rather than NightDaylightMax, so a gaze can count as night
            // for dwell yet miss FullDark.
            if (daylight <= FullDarkDaylightMax)
            {
                conditions |= WitnessConditions.FullDark;
            }

            EnumMoonPhase phase = calendar.MoonPhase;
            // Only the two crescent phases add CrescentMoon; every other phase adds nothing.
            if (phase == EnumMoonPhase.WaxingCrescent || phase == EnumMoonPhase.WaningCrescent)
            {
                conditions |= WitnessConditions.CrescentMoon;
            }

            return conditions;
        }

        /// <summary>True if the player has any live dwell accumulator.</summary>
        private bool HasLiveAccumulators(string uid)
        {
            // Linear scan over all keys, run once per online player per tick.
            foreach ((string Uid, string Code) key in _accumulators.Keys)
            {
                if (key.Uid == uid) return true;
            }
            return false;
        }

        private void EmitTrace(
            IServerPlayer player,
            EntityPos pos,
            Vec3f look,
            IReadOnlyCollection<string> revealed,
            bool storePresent,
            bool nightOk,
            float daylight,
            AstralWitnessConfig config)
        {
            // Head-based direction, shown for comparison only.
            Vec3f headLook = EntityPos.GetViewVector(pos.HeadPitch, pos.HeadYaw);
            float bodyYaw = player.Entity.BodyYawServer;
            // Body pitch combined with body yaw plus head yaw, a third candidate look shown as
            // C-comp.
            Vec3f compiledHorizontalLook = EntityPos.GetViewVector(pos.Pitch, bodyYaw + pos.HeadYaw);

            string nearestCode = null;
            // float.MaxValue makes the first def scanned always become the nearest.
            float nearestAngle = float.MaxValue;
            float nearestX = 0f;
            float nearestY = 0f;
            float nearestZ = 0f;

            // One whisper per constellation would spam; only the nearest one
            // is reported.
            foreach (KeyValuePair<string, ConstellationDef> entry in ConstellationRegistry.All)
            {
                // Scans every non-calibration def, not just revealed ones, and ignores rise and
                // darkness, so the trace can show why a target is not counting.
                if (entry.Key == CalibrationCode) continue;

                ConstellationDef def = entry.Value;
                Vec3f worldDir = SkyMath.WorldDirOf(
                    _matScratch,
                    def.CenterDir[0], def.CenterDir[1], def.CenterDir[2],
                    _dirScratch);

                float angle = AstralGazeMath.AngleBetweenDeg(
                    look.X, look.Y, look.Z,
                    worldDir.X, worldDir.Y, worldDir.Z);

                // Strict < keeps the earlier def when angles are equal.
                if (angle < nearestAngle)
                {
                    nearestAngle = angle;
                    nearestCode = entry.Key;
                    nearestX = worldDir.X;
                    nearestY = worldDir.Y;
                    nearestZ = worldDir.Z;
                }
            }

            // Reached only when the registry holds no non-calibration def.
            if (nearestCode == null)
            {
                player.SendMessage(
                    GlobalConstants.GeneralChatGroup,
                    "[witness trace] no constellation defs loaded.",
                    EnumChatType.Notification);
                return;
            }

            ConstellationDef chosenDef = ConstellationRegistry.Get(nearestCode);
            // Same cone formula as AccumulatePass; the IN marker compares only the body angle
            // against it, without the darkness, rise or reveal checks.
            float cone = chosenDef.MaxStarAngleDeg + (float)config.GazeMarginDeg;
            float angleToHead = AstralGazeMath.AngleBetweenDeg(
                headLook.X, headLook.Y, headLook.Z,
                nearestX, nearestY, nearestZ);
            float angleToCompiled = AstralGazeMath.AngleBetweenDeg(
                compiledHorizontalLook.X, compiledHorizontalLook.Y, compiledHorizontalLook.Z,
                nearestX, nearestY, nearestZ);

            // Converts the y component to altitude in degrees; the clamp keeps Asin defined if
            // rounding pushes y past ±1.
            float altitude = (float)(Math.Asin(Math.Clamp(nearestY, -1f, 1f)) * (180.0 / Math.PI));
            // Tests y ≥ 0.25 directly, the same number the accumulation path passes to
            // IsComfortablyRisen.
            bool risen = nearestY >= 0.25f;

            // "NOT revealed" means a store exists but this nearest def is not in tonight's list,
            // so it cannot accumulate.
            bool storeTracksNearest = storePresent && revealed != null && revealed.Contains(nearestCode);
            bool heldTonight = _reportedTonight.Contains((player.PlayerUID, nearestCode));
            _accumulators.TryGetValue((player.PlayerUID, nearestCode), out DwellAccumulator accumulator);

            // Fields separated by " | " read left to right: the three angles, altitude, daylight,
            // reveal state, latch, dwell, then raw angles.
            string line = $"[witness trace] {nearestCode}: A-body {nearestAngle:0.0} deg" +
                          (nearestAngle <= cone ? " IN" : "") +
                          $" (cone {cone:0.0})" +
                          $" | B-head {angleToHead:0.0}" +
                          $" | C-comp {angleToCompiled:0.0}" +
                          $" | alt {altitude:0.0} {(risen ? "risen" : "LOW/SET")}" +
                          $" | daylight {daylight:0.00} {(nightOk ? "ok" : "TOO BRIGHT")}" +
                          $" | {(storePresent ? (storeTracksNearest ? "revealed" : "NOT revealed") : "no store: all count")}" +
                          $"{(heldTonight ? " | done tonight" : "")}" +
                          $" | dwell {accumulator.DwellSeconds:0.0}/{config.GazeDwellSeconds:0.0} s" +
                          $" | raw yaw {pos.Yaw:0.000} pitch {pos.Pitch:0.000} headYaw {pos.HeadYaw:0.000} headPitch {pos.HeadPitch:0.000} bodyYawSrv {bodyYaw:0.000}";
            player.SendMessage(GlobalConstants.GeneralChatGroup, line, EnumChatType.Notification);

            // Mirror the whispered line into the debug log.
            ModLog.Debug(_sapi.Logger, $"[RA Astral] {player.PlayerName} {line}");
        }

        // ----------------------------------------------------------------
        // Diagnostics answering commands, not run per tick.
        // ----------------------------------------------------------------

        /// <summary>Whether a player has opted into the live trace whispers.</summary>
        public bool TraceEnabledFor(string playerUid) => _traceUids.Contains(playerUid);

        /// <summary>Flips one player's trace state.</summary>
        public void SetTrace(string playerUid, bool on)
        {
            // HashSet add and remove ignore repeats, so switching trace on twice, or off when
            // already off, changes nothing.
            if (on) _traceUids.Add(playerUid);
            else _traceUids.Remove(playerUid);
        }

        /// <summary>Cheap live-state snapshot for a status command.</summary>
        public string DescribeStatus()
        {
            AstralWitnessConfig config = RenteVoModSystem.Config.AstralWitness;
            var builder = new StringBuilder();
            // Shows the configured tick, which can differ from the registered interval if the
            // config changed or was below 50 ms.
            builder.AppendLine($"Witness probe: config-enabled {config.Enabled}, runtime {(RuntimeEnabled ? "ON" : "OFF")}, " +
                               $"store {(RenteVoModSystem.WitnessStore != null ? "present" : "ABSENT (registrations suppressed)")}, " +
                               $"tick {config.ProbeTickMs} ms, night id {_currentNightId}, tracers {_traceUids.Count}.");
            builder.AppendLine($"Dwell {config.GazeDwellSeconds:0.#} s, grace {config.GazeGraceSeconds:0.#} s, " +
                               $"cone margin {config.GazeMarginDeg:0.#} deg, night daylight max {config.NightDaylightMax:0.00}.");

            if (_accumulators.Count == 0)
            {
                builder.AppendLine("Accumulators: none (nobody is mid-gaze).");
            }
            else
            {
                builder.AppendLine($"Accumulators ({_accumulators.Count} live):");
                foreach (KeyValuePair<(string Uid, string Code), DwellAccumulator> entry in _accumulators)
                {
                    // Falls back to the raw uid when no player is found for it.
                    string playerName = _sapi.World.PlayerByUid(entry.Key.Uid)?.PlayerName ?? entry.Key.Uid;
                    builder.AppendLine($"  {playerName} '{entry.Key.Code}': {entry.Value.Progress01 * 100:0}% " +
                                       $"({entry.Value.DwellSeconds:0.0}/{entry.Value.DwellTargetSeconds:0.0} s)");
                }
            }

            if (_reportedTonight.Count > 0)
            {
                builder.Append("Witnessed tonight:");
                foreach ((string Uid, string Code) key in _reportedTonight)
                {
                    string playerName = _sapi.World.PlayerByUid(key.Uid)?.PlayerName ?? key.Uid;
                    builder.Append($" {playerName}:'{key.Code}'");
                }
                builder.AppendLine();
            }

            // TrimEnd removes the trailing newline left by the last AppendLine.
            return builder.ToString().TrimEnd();
        }

        /// <summary>Test hook: feeds the same completion path the dwell
        /// accumulator uses, without waiting out real dwell. Prefers the
        /// player's most advanced live accumulator; otherwise picks the
        /// comfortably risen, not yet latched candidate nearest to the
        /// player's look vector. Daylight and moon-phase conditions are
        /// whatever they currently are.</summary>
        public string SimulateBestFor(IServerPlayer player)
        {
            string uid = player.PlayerUID;
            IGameCalendar calendar = _sapi.World.Calendar;
            EntityPos pos = player.Entity.Pos;
            // Daylight is sampled now, so simulated conditions match the present sky rather than
            // the time progress was made.
            float daylight = calendar.GetDayLightStrength(pos.X, pos.Z);

            // 1. Live accumulator, nearest to completing.
            (string Uid, string Code)? liveBest = null;
            // Starts below any possible progress, so even a 0% accumulator is chosen; on ties the
            // first entry in dictionary order wins.
            double bestProgress = -1.0;
            foreach (KeyValuePair<(string Uid, string Code), DwellAccumulator> entry in _accumulators)
            {
                if (entry.Key.Uid != uid) continue;
                if (entry.Value.Progress01 <= bestProgress) continue;
                bestProgress = entry.Value.Progress01;
                liveBest = entry.Key;
            }

            if (liveBest != null)
            {
                string code = liveBest.Value.Code;
                ConstellationDef liveDef = ConstellationRegistry.Get(code);
                // Leaves the accumulator in place and reports back rather than completing against
                // an unknown def.
                if (liveDef == null) return $"Accumulator references unknown def '{code}' -- registry reload?";
                // Removed before completion, in the same order as AccumulatePass.
                _accumulators.Remove(liveBest.Value);
                CompleteWitness(player, code, liveDef, daylight, simulated: true);
                return $"Simulated witness completion for '{code}' (live progress was {bestProgress * 100:0}%).";
            }

            // 2. Nearest risen, not-yet-latched candidate the player's look
            //    vector is facing.
            IAstralWitnessStore store = RenteVoModSystem.WitnessStore;
            bool storePresent = store != null;
            IReadOnlyCollection<string> revealed = store?.GetRevealedTonight(player);

            // The matrix must be rebuilt here, because the scratch still holds whichever player
            // the last tick processed.
            SkyMath.BuildSkyMatrix(calendar, pos.Z, _matScratch, _axisScratch);
            Vec3f look = ResolveLookVector(pos);

            string chosenCode = null;
            ConstellationDef chosenDef = null;
            float bestAngle = float.MaxValue;

            // The fallback ignores the cone and darkness; only rise and latch filter candidates,
            // then the smallest angle wins.
            foreach (string code in CandidateCodes(revealed, storePresent))
            {
                ConstellationDef def = ConstellationRegistry.Get(code);
                if (def == null) continue;
                if (_reportedTonight.Contains((uid, code))) continue;

                Vec3f worldDir = SkyMath.WorldDirOf(
                    _matScratch,
                    def.CenterDir[0], def.CenterDir[1], def.CenterDir[2],
                    _dirScratch);
                if (!SkyMath.IsComfortablyRisen(worldDir, 0.25f)) continue;

                float angle = AstralGazeMath.AngleBetweenDeg(
                    look.X, look.Y, look.Z,
                    worldDir.X, worldDir.Y, worldDir.Z);
                // Ties keep the earlier candidate.
                if (angle >= bestAngle) continue;

                bestAngle = angle;
                chosenCode = code;
                chosenDef = def;
            }

            if (chosenCode == null || chosenDef == null)
            {
                // The hint differs by store presence because the candidate pool does.
                return "No live accumulator and no eligible candidate to simulate: "
                       + (storePresent
                           ? "nothing revealed tonight is risen and unlatched (reveal one with /ra sky show, or check /ra sky visible)."
                           : "no loaded constellation is risen and unlatched right now (/ra sky visible shows altitudes).");
            }

            // Latches the pair like a real completion, so a second simulate picks another
            // candidate.
            CompleteWitness(player, chosenCode, chosenDef, daylight, simulated: true);
            return $"Simulated witness for '{chosenCode}' (no live accumulator; picked the "
                   + $"nearest risen candidate, {bestAngle:0.0} deg from your gaze).";
        }
    }
}
