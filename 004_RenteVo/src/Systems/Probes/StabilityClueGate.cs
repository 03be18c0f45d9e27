using System;
using System.Collections.Generic;
using RenteVo.Config;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace RenteVo.Systems.Probes
{
    /// <summary>
    /// Shared stability source for the stability clues: reads the player's own temporal stability and
    /// the ambient stability at their position, and decides which one is effective under the configured
    /// ambient fallback mode.
    ///
    /// Instance, not static: the per-player detector state is runtime-only (never saved), keyed by UID.
    /// </summary>
    public class StabilityClueGate
    {
        private readonly ICoreServerAPI sapi;
        private readonly RitualConfig config;
        private SystemTemporalStability tempStabSys;
        /// <summary>
        /// Separate flag so a null lookup result is cached too, not retried every call.
        /// </summary>
        private bool tempStabResolved;

        private readonly bool propModPresent;
        private readonly bool relaxModPresent;

        /// <summary>
        /// Raw config string cached with its parse, so a config change is picked up on the next
        /// read without re-parsing each call.
        /// </summary>
        private (string Raw, AmbientFallbackMode Parsed)? modeCache;

        // ---- Prop detector: per-player state ---------------------------------
        private readonly Dictionary<string, PropDetectorState> detectorStates = new Dictionary<string, PropDetectorState>();
        private readonly Dictionary<string, bool> proppedNow = new Dictionary<string, bool>();
        private readonly Dictionary<string, long> lastSampleMs = new Dictionary<string, long>();

        // ---- One-shot hints (separate set — never piggyback on proppedNow) ----
        private readonly HashSet<(string uid, string clueId)> hintSent = new HashSet<(string, string)>();

        /// <summary>Sampling period of the prop detector.</summary>
        private const int SamplePeriodMs = 2000;

        // ---------------------------------------------------------------------

        public StabilityClueGate(ICoreServerAPI sapi, RitualConfig config)
        {
            this.sapi = sapi;
            this.config = config;
            this.propModPresent = AnyModEnabled(config.StabilityPropModIds);
            this.relaxModPresent = AnyModEnabled(config.StabilityThresholdRelaxModIds);
            // Logged only when the bonus would actually change thresholds.
            if (relaxModPresent && config.StabilityThresholdRelaxBonus != 0f)
            {
                sapi.Logger.Notification(
                    $"[RenteVo] CP-1: ambient-rewriting stability mod detected (list: " +
                    $"{string.Join(",", config.StabilityThresholdRelaxModIds)}); " +
                    $"stability-clue thresholds relaxed by +{config.StabilityThresholdRelaxBonus:F2}.");
            }
            sapi.Event.RegisterGameTickListener(OnSampleTick, SamplePeriodMs);
            sapi.Event.PlayerDisconnect += OnPlayerDisconnect;
        }

        public static bool TryGetOwnStability(IServerPlayer player, out double stab)
        {
            stab = 0.0;
            var entity = player.Entity;
            // SidedProperties is checked first because GetBehavior reads the entity's behaviors,
            // which are not usable before it is set.
            if (entity?.SidedProperties == null) return false;
            var behavior = entity.GetBehavior<EntityBehaviorTemporalStabilityAffected>();
            if (behavior == null) return false;
            stab = behavior.OwnStability;
            return true;
        }

        /// <summary>Ambient temporal stability at the player's position, from the server's stability system.</summary>
        public bool TryGetAmbientStability(IServerPlayer player, out double ambient)
        {
            if (!tempStabResolved)
            {
                tempStabSys = sapi.ModLoader.GetModSystem<SystemTemporalStability>(true);
                // Resolved once regardless of outcome.
                tempStabResolved = true;
            }
            var entity = player.Entity;
            if (tempStabSys == null || entity == null)
            {
                ambient = 0.0;
                return false;
            }

            // Raw value, not clamped; only the prop detector clamps ambient to 1.0.
            ambient = tempStabSys.GetTemporalStability(entity.Pos.X, entity.Pos.Y, entity.Pos.Z);
            return true;
        }

        /// <summary>Threshold bonus applied when an ambient-rewriting stability mod is enabled.</summary>
        public float ThresholdRelaxBonus => relaxModPresent ? config.StabilityThresholdRelaxBonus : 0f;

        public AmbientFallbackMode Mode
        {
            get
            {
                var raw = config.StabilityClueAmbientFallback ?? "";
                if (modeCache is { } cached && cached.Raw == raw) return cached.Parsed;
                var parsed = raw.Trim().ToLowerInvariant() switch
                {
                    "off" => AmbientFallbackMode.Off,
                    "whenmodspresent" => AmbientFallbackMode.WhenModsPresent,
                    "whenpropped" => AmbientFallbackMode.WhenPropped,
                    "always" => AmbientFallbackMode.Always,
                    _ => AmbientFallbackMode.WhenPropped,
                };
                modeCache = (raw, parsed);
                return parsed;
            }
        }

        /// <summary>Own and ambient readings in one call; the mode decides whether ambient is effective.</summary>
        public StabilityGateReading GetReading(IServerPlayer player)
        {
            bool hasOwn = TryGetOwnStability(player, out double own);
            bool hasAmb = TryGetAmbientStability(player, out double amb);
            bool useAmbient = hasAmb && (Mode switch
            {
                AmbientFallbackMode.Off => false,
                AmbientFallbackMode.WhenModsPresent => propModPresent,
                AmbientFallbackMode.Always => true,
                _ => hasOwn && proppedNow.TryGetValue(player.PlayerUID, out var p) && p,
            });
            return new StabilityGateReading
            {
                HasOwn = hasOwn,
                Own = own,
                HasAmbient = hasAmb,
                Ambient = amb,
                UseAmbient = useAmbient,
                Effective = useAmbient ? amb : own,
            };
        }

        /// <summary>
        /// Samples own and ambient stability for every online player on its own cadence and feeds the
        /// prop detector.
        /// </summary>
        private void OnSampleTick(float dt)
        {
            long now = sapi.World.ElapsedMilliseconds;
            double tolerance = config.StabilityPropToleranceGap;
            double detectWindowMs = config.StabilityPropDetectSeconds * 1000.0;
            foreach (var p in sapi.World.AllOnlinePlayers)
            {
                if (p is not IServerPlayer player) continue;
                if (!TryGetOwnStability(player, out double own)) continue;
                if (!TryGetAmbientStability(player, out double ambient)) continue;
                string uid = player.PlayerUID;
                detectorStates.TryGetValue(uid, out var state);
                // More than 6000 ms is three missed 2000 ms sample periods; default state has
                // HasSample false, so the detector restarts its window.
                if (lastSampleMs.TryGetValue(uid, out long last) && now - last > 6000)
                {
                    // A long gap since the last sample must not carry stale detector state over.
                    state = default;
                }
                // Ambient is capped at 1.0 so an ambient reading above 1 cannot hide a gap above
                // full stability.
                bool propped = StabilityPropDetector.Update(ref state, own, Math.Min(ambient, 1.0), now, tolerance, detectWindowMs);
                detectorStates[uid] = state;
                proppedNow[uid] = propped;
                lastSampleMs[uid] = now;
            }
        }

        /// <summary>Runtime-only per-player state must not outlive its holder.</summary>
        private void OnPlayerDisconnect(IServerPlayer player)
        {
            string uid = player.PlayerUID;
            detectorStates.Remove(uid);
            proppedNow.Remove(uid);
            lastSampleMs.Remove(uid);
            // Hints are therefore once per connection: a reconnecting player can receive them
            // again.
            hintSent.RemoveWhere(k => k.uid == uid);
        }

        /// <summary>Sends the hint once per (player, clueId) per session.</summary>
        public bool TrySendStableWorldHint(IServerPlayer player, string clueId, string langKey)
        {
            // Set.Add returns false for a pair already sent, which both blocks the repeat and
            // records the first send.
            if (!hintSent.Add((player.PlayerUID, clueId))) return false;
            player.SendMessage(GlobalConstants.GeneralChatGroup,
                Lang.Get(langKey), EnumChatType.Notification);
            return true;
        }

        /// <summary>So clue code needs no logger of its own.</summary>
        public void Debug(string msg) => ModLog.Debug(sapi.Logger, msg);

        private bool AnyModEnabled(List<string> modIds)
        {
            if (modIds == null) return false;
            foreach (var id in modIds)
            {
                // Blank entries are skipped; ids are trimmed before lookup.
                if (!string.IsNullOrWhiteSpace(id) && sapi.ModLoader.IsModEnabled(id.Trim())) return true;
            }
            return false;
        }
    }
}
