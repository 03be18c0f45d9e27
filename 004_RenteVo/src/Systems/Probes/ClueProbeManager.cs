using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.GameContent;
using RenteVo.Config;
using RenteVo.Util;

namespace RenteVo.Systems.Probes
{
    /// <summary>Owns the server-side probe lifecycle for clue advancement.</summary>
    public class ClueProbeManager
    {
        // Per-player dedupe window for direct-discovery atmosphere (surge + toast), so several
        // grants in quick succession do not stack identical FX.
        private const long DIRECT_DISCOVERY_FX_DEDUPE_MS = 1000;

        private readonly ICoreServerAPI sapi;
        private readonly RitualConfig config;
        private readonly ClueProgressionTracker progression;
        private readonly ScrollClueRegistry clueRegistry;
        private readonly Dictionary<string, long> lastDirectDiscoveryFxMs = new Dictionary<string, long>();
        private ClueAcquisitionService acquisitionService;

        // Probe registry — multiple probes per clueId allowed.
        private readonly Dictionary<string, List<IClueProbe>> probes
            = new Dictionary<string, List<IClueProbe>>();
        private readonly Dictionary<string, ClueProbeState> probeStates
            = new Dictionary<string, ClueProbeState>();

        // Per-ritual cooldown override, populated in RegisterProbe by the first overriding probe of a ritual.
        private readonly Dictionary<string, float> cooldownOverridesByRitual
            = new Dictionary<string, float>();

        // Per-player game time anchor for delta accumulation, based on the calendar's TotalHours.
        private readonly Dictionary<string, double> lastGameHour = new Dictionary<string, double>();

        private long tickListenerId;
        private float tickAccumulator;
        private const float TICK_INTERVAL_SECONDS = 2f;

        // Fast tick loop — drives IFastTickProbe.OnFastTick for probes that need
        // sub-second resolution. Independent of the 2s slow loop above.
        private long fastTickListenerId;
        private float fastTickAccumulator;
        private const float FAST_TICK_INTERVAL_SECONDS = 0.05f; // 50ms = 20 TPS

        // Save key prefixes
        private const string SAVE_KEY_PREFIX = "rentevo:probe-state:";
        private const string COOLDOWN_SAVE_KEY = "rentevo:clue-cooldowns";

        // Save schema versions. Independent counters — change either
        // when the wire format for that record type changes.
        private const int PROBE_STATE_SCHEMA_VERSION = 1;
        private const int PROBE_COOLDOWNS_SCHEMA_VERSION = 1;

        // Suffix of clue ids that carry a Spirit Journey totem (e.g. "smith-journey").
        private const string JourneyClueSuffix = "-journey";

        public ClueProbeManager(ICoreServerAPI sapi, RitualConfig config, ClueProgressionTracker progression, ScrollClueRegistry clueRegistry)
        {
            this.sapi = sapi;
            this.config = config;
            this.progression = progression;
            this.clueRegistry = clueRegistry;
        }

        /// <summary>Public event for the in-memory ring buffer + any future event consumers.</summary>
        public static event Action<IServerPlayer, string, int, double> OnClueAdvanced;

        public void SetAcquisitionService(ClueAcquisitionService service)
        {
            this.acquisitionService = service;
        }

        /// <summary>Regular public API — probes must only be registered via this method.</summary>
        public void RegisterProbe(IClueProbe probe)
        {
            if (probe == null) throw new ArgumentNullException(nameof(probe));
            if (string.IsNullOrEmpty(probe.ClueId))
                throw new ArgumentException("Probe.ClueId must be non-empty.", nameof(probe));
            if (string.IsNullOrEmpty(probe.RitualId))
                throw new ArgumentException("Probe.RitualId must be non-empty (clueId='" + probe.ClueId + "').", nameof(probe));
            if (!probes.TryGetValue(probe.ClueId, out List<IClueProbe> list))
            {
                list = new List<IClueProbe>();
                probes[probe.ClueId] = list;
            }
            int probeIndex = list.Count;
            list.Add(probe);
            // The state key is the clue id plus the probe's position in registration order, e.g.
            // clue "a" with a second probe gives "a::1". SaveAll and LoadAll persist it as
            // "rentevo:probe-state:a::1", so reordering or inserting RegisterProbe calls for a
            // clue attaches saved progress to a different probe.
            var stateKey = MakeStateKey(probe.ClueId, probeIndex);
            // Every registered index gets a state here. The event forwarders and tick loops index
            // probeStates directly and rely on this.
            if (!probeStates.ContainsKey(stateKey))
                probeStates[stateKey] = new ClueProbeState();

            sapi.Logger.Notification($"[RenteVo] RegisterProbe: clueId '{probe.ClueId}' registered as index {probeIndex} (" +
                $"{probe.GetType().Name}).");

            // Only the first registered probe for a ritual sets the
            // cooldown override. Subsequent probes for the same ritual that ALSO implement
            // IAdvancementCooldownOverride with a different value get a registration-time warning.
            if (probe is IAdvancementCooldownOverride @override)
            {
                // The first override registered for a ritual applies to every clue of that ritual,
                // including clues whose probes have no override. Values are compared exactly as
                // floats, so only a differing value logs a warning.
                if (!cooldownOverridesByRitual.TryGetValue(probe.RitualId, out float existing))
                {
                    cooldownOverridesByRitual[probe.RitualId] = @override.CooldownHoursOverride;
                }
                else if (existing != @override.CooldownHoursOverride)
                {
                    sapi.Logger.Warning($"[RenteVo] RegisterProbe: cooldown override " +
                        $"conflict for ritual '{probe.RitualId}' — existing {existing}h, new " +
                        $"{@override.CooldownHoursOverride}h (keeping existing).");
                }
            }
        }

        /// <summary>Build the internal state-dictionary key from a clue id and probe index.</summary>
        private static string MakeStateKey(string clueId, int index)
        {
            return $"{clueId}::{index}";
        }

        public ClueProbeState GetProbeState(string clueId, int probeIndex = 0)
        {
            string key = MakeStateKey(clueId, probeIndex);
            probeStates.TryGetValue(key, out ClueProbeState state);
            // This is null for an unregistered clue or for an index beyond its probe list.
            return state; // null if no probe registered at that key
        }

        /// <summary>Get the probe at the specified index (0-based), or null if not found.</summary>
        public IClueProbe GetProbe(string clueId, int probeIndex = 0)
        {
            if (!probes.TryGetValue(clueId, out List<IClueProbe> list)) return null;
            if (probeIndex >= list.Count) return null;
            return list[probeIndex];
        }

        /// <summary>
        /// Get all probes registered for a clueId. Returns an empty list if none are registered.
        /// The returned collection is read-only; callers should not modify it.
        /// </summary>
        public IReadOnlyList<IClueProbe> GetProbes(string clueId)
        {
            // The returned view wraps the live list, so probes registered later show up in it.
            return probes.TryGetValue(clueId, out List<IClueProbe> list)
                ? list.AsReadOnly()
                : Array.Empty<IClueProbe>();
        }

        /// <summary>
        /// All clue ids that have at least one probe registered via
        /// <see cref="RegisterProbe"/>. Read-only view; do not mutate the returned collection.
        /// </summary>
        public IEnumerable<string> RegisteredClueIds => probes.Keys;

        /// <summary>
        /// Reset every probe registered for <paramref name="clueId"/> for one player via the probe's
        /// own ResetProgress. Does <i>not</i> touch the player's cooldown entry.
        /// Returns the number of probes whose state was actually wiped.
        /// </summary>
        public int ResetForClue(string playerUid, string clueId)
        {
            if (!probes.TryGetValue(clueId, out var list)) return 0;
            int wiped = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var stateKey = MakeStateKey(clueId, i);
                if (probeStates.TryGetValue(stateKey, out var state))
                {
                    // Only this player's progress is reset. The count includes every registered
                    // probe, since each index has a state.
                    list[i].ResetProgress(playerUid, state);
                    wiped++;
                }
            }
            return wiped;
        }

        /// <summary>Wire the tick loop. Call once after all probes are registered.</summary>
        public void Start()
        {
            // The slow loop, the fast loop and the disconnect hook are paired with the removals in
            // Stop. Start is meant to be called once, after all probes are registered.
            tickListenerId = sapi.Event.RegisterGameTickListener(OnServerTick, (int)(TICK_INTERVAL_SECONDS * 1000), 0);
            sapi.Event.PlayerDisconnect += OnPlayerDisconnect;
            StartFastTickLoop();
        }

        /// <summary>Unhook the tick loop. Call only if the mod system is being disposed.</summary>
        public void Stop()
        {
            sapi.Event.UnregisterGameTickListener(tickListenerId);
            sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
            StopFastTickLoop();
        }

        private void OnPlayerDisconnect(IServerPlayer player)
        {
            if (player == null) return;
            // Dropping the anchor makes the next session start from a zero delta. Dropping the FX
            // timestamp lets the first direct discovery after a reconnect always show its FX.
            lastGameHour.Remove(player.PlayerUID);
            lastDirectDiscoveryFxMs.Remove(player.PlayerUID);
        }

        private static bool TryGetCurrentHour(IServerPlayer player, out double currentHour)
        {
            // The method returns false when the player, entity, world or calendar is missing.
            // Callers then skip the work instead of treating the hour as 0.
            var calendar = player?.Entity?.World?.Calendar;
            if (calendar == null)
            {
                currentHour = 0;
                return false;
            }
            currentHour = calendar.TotalHours;
            return true;
        }

        /// <summary>
        /// Cooldown gate for a ritual id. Uses the clue probe's override if one was registered; else falls back to config.
        /// </summary>
        public float GetEffectiveAdvancementCooldownHours(string ritualId)
        {
            // The override wins even if the config value is lower.
            return cooldownOverridesByRitual.TryGetValue(ritualId, out float @override)
                ? @override
                : config.ClueAdvancementCooldownHours;
        }

        /// <summary>
        /// Per-player gate for the slow tick loop. Returns true when the player has discovered the
        /// clue, hasn't already advanced past it, and isn't on the cooldown gate.
        /// </summary>
        private bool ShouldProbe(string playerUid, string clueId, double currentGameHours)
        {
            if (!progression.HasDiscovered(playerUid, clueId)) return false;

            var clueDef = clueRegistry.Get(clueId);
            if (clueDef == null) return false;

            // A discovered clue with no progress entry is not probed.
            if (!progression.TryGetProgress(playerUid, clueId, out var progress)) return false;
            var effectiveStages = EffectiveMaxActionStages(clueDef.Stages.Count, clueDef.RequiredActionStages);
            // Once the effective stage count is reached, slow probes stop for this clue for good.
            if (progress.ActionStages >= effectiveStages) return false;

            string ritualId = clueDef.RitualId;
            float effectiveCooldownHours = GetEffectiveAdvancementCooldownHours(ritualId);
            if (progression.IsRitualOnCooldown(playerUid, ritualId, currentGameHours, effectiveCooldownHours))
                return false;

            return true;
        }

        /// <summary>
        /// Per-player gate for initial-discovery probes (IsInitialTrigger == true). Returns true
        /// when the player has NOT yet discovered the clue -- the opposite of ShouldProbe.
        /// The ritual cooldown is intentionally NOT checked.
        /// </summary>
        private bool ShouldProbeInitialTrigger(string playerUid, string clueId)
        {
            // No cooldown check here, so a discovery can fire right after an advancement of the
            // same ritual.
            if (progression.HasDiscovered(playerUid, clueId)) return false;
            if (clueRegistry.Get(clueId) == null) return false;
            return true;
        }

        /// <summary>Unified gate: initial-trigger probes use ShouldProbeInitialTrigger; slow probes use ShouldProbe.</summary>
        private bool ShouldRunProbe(string playerUid, string clueId, double currentGameHours, bool isInitialTrigger)
        {
            return isInitialTrigger
                ? ShouldProbeInitialTrigger(playerUid, clueId)
                : ShouldProbe(playerUid, clueId, currentGameHours);
        }

        /// <summary>Common handler for both initial-discovery and stage-advancement paths.</summary>
        private void HandleThresholdMet(IServerPlayer player, IClueProbe probe, ClueProbeState state, int probeIndex, bool isInitialTrigger)
        {
            if (isInitialTrigger)
                FireInitialDiscovery(player, probe, state, probeIndex);
            else
                FireAdvancement(player, probe, state, probeIndex);
        }

        /// <summary>Current action stage count of a player on a clue, or 0 if there is no progress entry.</summary>
        private int GetCurrentActionStages(string playerUid, string clueId)
        {
            if (progression.TryGetProgress(playerUid, clueId, out var progress))
                return progress.ActionStages;
            return 0;
        }

        /// <summary>Advance the player to the next action stage and give feedback.</summary>
        private void FireAdvancement(IServerPlayer player, IClueProbe firedProbe, ClueProbeState firedState, int firedIndex)
        {
            string playerUid = player.PlayerUID;
            string clueId = firedProbe.ClueId;
            string ritualId = firedProbe.RitualId;

            // Skipping keeps the stage counter and the cooldown record in step. The probe keeps
            // its state and can fire again later.
            if (!TryGetCurrentHour(player, out var currentHour))
            {
                sapi.Logger.Warning($"[RenteVo] FireAdvancement: could not resolve " +
                    $"current game hour for {player.PlayerName} ? skipping advancement for clue '{clueId}' " +
                    $"to keep state consistent.");
                return;
            }

            // The stage is incremented only after the game hour is known. This way an advancement
            // is never stored without the matching cooldown record written a few lines below.
            int newStage = progression.IncrementActionStage(playerUid, clueId);
            ModLog.Debug(sapi.Logger, $"Player {player.PlayerName} advanced " +
                $"clue '{clueId}' to action stage {newStage}.");

            // Reset the probe that fired
            firedProbe.ResetProgress(playerUid, firedState);

            // Record ritual advancement for cooldown
            progression.RecordRitualAdvancement(playerUid, ritualId, currentHour);

            // Cross-probe reset: snapshot keys first, then iterate
            var allKeys = new List<KeyValuePair<string, List<IClueProbe>>>(probes);
            // This resets every probe that shares the fired probe's ritual, across all clues, but
            // only for this player. Probes of other rituals keep their progress. The list is a
            // copy of the dictionary's entries, so the loop does not enumerate the live
            // dictionary.
            foreach (var kvp in allKeys)
            {
                var probeClueId = kvp.Key;
                var probeList = kvp.Value;
                for (int i = 0; i < probeList.Count; i++)
                {
                    var otherProbe = probeList[i];
                    if (probeClueId == clueId && i == firedIndex) continue; // skip the probe that just fired
                    if (otherProbe.RitualId != ritualId) continue; // cross-ritual isolation
                    var otherStateKey = MakeStateKey(probeClueId, i);
                    if (probeStates.TryGetValue(otherStateKey, out var otherState))
                        otherProbe.ResetProgress(playerUid, otherState);
                }
            }

            BeginStabilitySurge(player);

            // Journey rituals show the Spirit Journey toast for the just-completed stage (falling back
            // to the generic advance message) and advance the player's journey; all others use clue-advance.
            if (ritualId.StartsWith("totem-journey-", StringComparison.Ordinal))
            {
                var journeySuffix = ritualId.Substring("totem-journey-".Length);
                // newStage is the new ActionStage count; the just-completed stage is newStage-1.
                var justCompletedLangStage = newStage - 1;
                var key = SpiritJourneyManager.BuildLangKey(journeySuffix, justCompletedLangStage, "toast");
                var translated = Lang.GetIfExists(key);
                if (!string.IsNullOrEmpty(translated))
                    player.SendMessage(GlobalConstants.GeneralChatGroup, translated, EnumChatType.Notification);
                else
                    player.SendMessage(GlobalConstants.GeneralChatGroup,
                        Lang.Get("rentevo:clue-advance"), EnumChatType.Notification);

                var pushManager = RenteVoModSystem.JourneyManager;
                if (pushManager != null)
                {
                    pushManager.AdvanceStage(playerUid, journeySuffix, currentHour);
                    RenteVoModSystem.PushJourneyStateToPlayer(player);
                }
            }
            else
            {
                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.Get("rentevo:clue-advance"), EnumChatType.Notification);
            }

            // Completion feedback — fires once the last defined stage is reached.
            // A per-clue completion message is used when present, else the generic one.
            var clueDef = clueRegistry.Get(clueId);
            if (clueDef != null)
            {
                // Completion is measured against the defined stages, not EffectiveMaxActionStages.
                // For example, with 4 stages this fires at newStage 3. If RequiredActionStages is
                // larger, it also fires on each further advancement.
                var maxStage = clueDef.Stages.Count - 1;
                if (newStage >= maxStage)
                {
                    var bespokeKey = "rentevo:clue-complete-" + clueId;
                    var translatedComplete = Lang.GetIfExists(bespokeKey);
                    if (string.IsNullOrEmpty(translatedComplete))
                    {
                        translatedComplete = Lang.Get("rentevo:clue-complete-generic");
                    }
                    player.SendMessage(GlobalConstants.GeneralChatGroup, translatedComplete, EnumChatType.Notification);
                }
            }

            // Fire static event for ring buffer + any other subscribers
            try
            {
                // A multicast delegate stops at the first subscriber that throws, so later
                // subscribers miss this advancement. The catch still lets the client sync below
                // run.
                OnClueAdvanced?.Invoke(player, clueId, newStage, currentHour);
            }
            catch (Exception ex)
            {
                // Subscriber threw — log, don't let it propagate through the advancement path.
                ModLog.Warn(sapi.Logger, $"ClueProbeManager.OnClueAdvanced subscriber threw " +
                    $"for player={player.PlayerName} clue={clueId}: {ex.GetType().Name}: {ex.Message}");
            }

            // Send sync packet so the client's clue state updates immediately
            SendClueSyncToPlayer(player, currentHour);
        }

        /// <summary>
        /// Grant an initial clue discovery (IsInitialTrigger probes). Calls the acquisition service
        /// to mark the clue as discovered, resets the firing probe and all other probes for this clue,
        /// and fires a discovery toast.
        /// </summary>
        private void FireInitialDiscovery(IServerPlayer player, IClueProbe firedProbe, ClueProbeState firedState, int firedIndex)
        {
            string playerUid = player.PlayerUID;
            string clueId = firedProbe.ClueId;

            // Direct-discovery probes bypass the acquisition service and own the grant themselves.
            if (firedProbe is IDirectDiscoveryProbe directProbe)
            {
                FireDirectDiscovery(player, firedProbe, directProbe, firedState, firedIndex);
                return;
            }

            // Standard path via the acquisition service.
            if (acquisitionService == null)
            {
                sapi.Logger.Error($"[RenteVo] FireInitialDiscovery: acquisition " +
                    $"service not set. Cannot grant clue '{clueId}' to {player.PlayerName}.");
                return;
            }

            var playerPos = player.Entity.Pos.XYZ;
            // If the grant is rejected, the firing probe keeps its state and the threshold can be
            // met again on the next event.
            if (!acquisitionService.TryGrantSpecificClue(player, clueId, playerPos, true))
            {
                ModLog.RitualEvent(sapi.Logger, "discovery-rejected",
                    $"grant of '{clueId}' to {player.PlayerName} " +
                    $"was rejected by acquisition service");
                return;
            }

            ModLog.Debug(sapi.Logger, $"Player {player.PlayerName} triggered initial discovery " +
                $"of clue '{clueId}' via {firedProbe.GetType().Name}.");

            // Reset the firing probe and all other probes for this clue (single-fire semantics)
            firedProbe.ResetProgress(playerUid, firedState);
            // Only probes of this clue are reset here, unlike an advancement, which resets
            // ritual-wide.
            if (probes.TryGetValue(clueId, out var clueList))
            {
                for (int i = 0; i < clueList.Count; i++)
                {
                    if (i == firedIndex) continue;
                    var otherProbe = clueList[i];
                    var otherStateKey = MakeStateKey(clueId, i);
                    if (probeStates.TryGetValue(otherStateKey, out var otherState))
                        otherProbe.ResetProgress(playerUid, otherState);
                }
            }

            BeginStabilitySurge(player);

            // Toast for initial-discovery clues (distinct from advancement toasts).
            player.SendMessage(GlobalConstants.GeneralChatGroup,
                Lang.Get("rentevo:clue-discovery"), EnumChatType.Notification);
        }

        /// <summary>
        /// Direct-discovery clue grant for <see cref="IDirectDiscoveryProbe"/> probes.
        /// Bypasses <see cref="ClueAcquisitionService"/>. Marks the clue discovered
        /// directly on the progression tracker, resets the firing probe and its siblings for
        /// the same clue, and fires a per-clue lore toast.
        /// </summary>
        private void FireDirectDiscovery(IServerPlayer player, IClueProbe firedProbe, IDirectDiscoveryProbe directProbe, ClueProbeState firedState, int firedIndex)
        {
            string playerUid = player.PlayerUID;
            string clueId = firedProbe.ClueId;
            // Nothing is recorded without a discovery hour.
            if (!TryGetCurrentHour(player, out var discoveryHour))
            {
                sapi.Logger.Warning($"[RenteVo] FireDirectDiscovery: could not " +
                    $"resolve current game hour for {player.PlayerName} — skipping direct grant of '{clueId}'.");
                return;
            }
            // A repeat discovery returns here before any probe reset or client sync. The firing
            // probe keeps its accumulated state.
            if (progression.HasDiscovered(playerUid, clueId)) return;

            progression.RecordDiscovery(playerUid, clueId, discoveryHour);
            // This runs alongside RecordDiscovery on every direct grant, since no scroll goes
            // through the acquisition service here.
            RenteVoModSystem.ScrollUniqueness?.MarkSeen(playerUid, clueId);

            ModLog.Debug(sapi.Logger, $"Player {player.PlayerName} triggered direct discovery of " +
                $"clue '{clueId}' via {firedProbe.GetType().Name} (no scroll).");

            // Reset the firing probe and all other probes for this clue (single-fire semantics).
            firedProbe.ResetProgress(playerUid, firedState);
            if (probes.TryGetValue(clueId, out var clueList))
            {
                for (int i = 0; i < clueList.Count; i++)
                {
                    if (i == firedIndex) continue;
                    var otherProbe = clueList[i];
                    var otherStateKey = MakeStateKey(clueId, i);
                    if (probeStates.TryGetValue(otherStateKey, out var otherState))
                        otherProbe.ResetProgress(playerUid, otherState);
                }
            }

            // Dedupe surge + toast so multi-clue grants in quick succession do not stack identical FX.
            if (!lastDirectDiscoveryFxMs.TryGetValue(playerUid, out var lastFxMs) ||
                (sapi.World.ElapsedMilliseconds - lastFxMs) > DIRECT_DISCOVERY_FX_DEDUPE_MS)
            {
                lastDirectDiscoveryFxMs[playerUid] = sapi.World.ElapsedMilliseconds;
                BeginStabilitySurge(player);

                // Per-clue named toast; falls back to the generic discovery message.
                var langKey = directProbe.DirectDiscoveryToastLangKey;
                // An empty or missing lang key, or one without a translation, falls back to the
                // generic discovery message.
                string toast = string.IsNullOrEmpty(langKey) ? null : Lang.GetIfExists(langKey);
                if (string.IsNullOrEmpty(toast))
                {
                    toast = Lang.Get("rentevo:clue-discovery");
                }
                player.SendMessage(GlobalConstants.GeneralChatGroup, toast, EnumChatType.Notification);
            }

            // Push fresh clue state to the client so the discovered clue shows up immediately.
            SendClueSyncToPlayer(player, discoveryHour);
        }

        /// <summary>
        /// Push a fresh <see cref="ClueStateSyncPacket"/> snapshot to a player's client.
        /// Wraps the send in try/catch — a send failure must not break the probe code path.
        /// </summary>
        private void SendClueSyncToPlayer(IServerPlayer player, double currentGameHours)
        {
            var ritualNet = RenteVoModSystem.RitualNet;
            if (ritualNet == null) return;
            try
            {
                var syncPacket = RenteVoModSystem.BuildClueStateSyncPacket(player.PlayerUID, currentGameHours);
                ritualNet.SendClueStateTo(player, syncPacket);
            }
            catch (Exception ex)
            {
                ModLog.Warn(sapi.Logger, $"SendClueSyncToPlayer to {player.PlayerName} " +
                    $"({player.PlayerUID}) failed: {ex.Message}");
            }
        }

        /// <summary>Boost effective stability shortly after clue advancement.</summary>
        private void BeginStabilitySurge(IServerPlayer player)
        {
            float target = config.ClueAdvancementStabilityTarget;
            float duration = config.ClueAdvancementStabilitySurgeDuration;
            if (target <= 0 || duration <= 0) return;
            var tsaff = player.Entity?.GetBehavior<EntityBehaviorTemporalStabilityAffected>();
            if (tsaff == null) return;
            // The ramp starts from the value at call time, and tsaff is captured for the
            // listener's lifetime. If the player is already at or above the target, no listener is
            // registered.
            double startStability = tsaff.OwnStability;
            if (startStability >= target) return; // already high enough
            float elapsed = 0;
            long listenerId = 0;
            // Each call registers its own 50 ms listener, so overlapping surges run side by side.
            // The lambda reads listenerId through the closure, and the variable is assigned before
            // the first tick can run.
            listenerId = sapi.Event.RegisterGameTickListener((float dt) =>
            {
                // Guard: if player disconnected mid-surge, entity is null.
                // Unregister and abort rather than NRE-ing on tsaff.OwnStability.
                if (player.Entity == null)
                {
                    sapi.Event.UnregisterGameTickListener(listenerId);
                    return;
                }
                elapsed += dt;
                float t = Math.Min(1f, elapsed / duration);
                // This is a linear ramp from the stability at call time to the target. For
                // example, a start of 0.4, a target of 1.0 and a duration of 2 s give 0.7 after 1
                // s. If something else raised stability meanwhile, Math.Max keeps the higher
                // value.
                double lerped = startStability + (target - startStability) * t;
                // Raise-only: never lower stability below its current value.
                tsaff.OwnStability = Math.Max(tsaff.OwnStability, lerped);
                if (t >= 1f) sapi.Event.UnregisterGameTickListener(listenerId);
            }, 50); // tick each 50ms until duration elapsed
        }

        private void OnServerTick(float dt)
        {
            tickAccumulator += dt;
            // The listener is registered at a 2000 ms interval. The accumulator skips any early
            // call, and it passes on the real elapsed seconds rather than 2.
            if (tickAccumulator < TICK_INTERVAL_SECONDS) return;
            float accumulated = tickAccumulator;
            tickAccumulator = 0f;

            foreach (IPlayer iplayer in sapi.World.AllOnlinePlayers)
            {
                if (!(iplayer is IServerPlayer sPlayer)) continue;
                string playerUid = sPlayer.PlayerUID;

                // Compute game-time delta since last tick using the calendar's TotalHours.
                if (!TryGetCurrentHour(sPlayer, out var currentHour)) continue;
                double dtHours = 0;
                if (lastGameHour.TryGetValue(playerUid, out double prevHour))
                    dtHours = Math.Max(0, currentHour - prevHour);
                lastGameHour[playerUid] = currentHour;

                // Skips only when there is no delta and no anchor; the anchor was just stored above.
                if (dtHours <= 0 && !lastGameHour.ContainsKey(playerUid)) continue;

                // Trace fires per clueId (not per probeIndex).
                foreach (var clueEntry in probes)
                {
                    string clueId = clueEntry.Key;
                    var probeList = clueEntry.Value;
                    bool clueIsTraced = IsTracedClue(clueId);

                    for (int pi = 0; pi < probeList.Count; pi++)
                    {
                        IClueProbe probe = probeList[pi];

                        // Skip probes that don't want ticks
                        if (!probe.RequiresTick) continue;

                        // Unified gate: initial-trigger probes use ShouldProbeInitialTrigger
                        // (blocked once discovered); slow probes use ShouldProbe (blocked if done/cooldown).
                        if (!ShouldRunProbe(playerUid, clueId, currentHour, probe.IsInitialTrigger))
                        {
                            if (clueIsTraced)
                            {
                                LogGatedTick(sPlayer, clueId, pi, probe, currentHour);
                            }
                            continue;
                        }

                        // The indexer throws if no state exists, but RegisterProbe creates one for
                        // every index in the list.
                        var state = probeStates[MakeStateKey(clueId, pi)];
                        string summaryBefore = clueIsTraced ? probe.GetProgressSummary(playerUid, state) : "";
                        probe.OnTick(sPlayer, state, accumulated, dtHours);
                        int currentActionStages = GetCurrentActionStages(playerUid, clueId);
                        bool thresholdMet = probe.IsThresholdMet(sPlayer, state, currentActionStages);
                        if (clueIsTraced)
                        {
                            string summaryAfter = probe.GetProgressSummary(playerUid, state);
                            LogRanTick(sPlayer, clueId, pi, probe, summaryBefore, summaryAfter, thresholdMet, currentActionStages);
                        }
                        if (thresholdMet)
                        {
                            HandleThresholdMet(sPlayer, probe, state, pi, probe.IsInitialTrigger);
                            // This break ends only the current clue's probe list. The outer loop
                            // still visits the remaining clues. After an advancement, other slow
                            // probes of the same ritual are normally stopped by the cooldown check
                            // in ShouldProbe. With a zero cooldown they can still fire in the same
                            // tick.
                            break; // first probe to fire resets all, don't continue iterating
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forward a block event to all registered probes that implement <see cref="IBlockEventProbe"/>.
        /// </summary>
        public void OnBlockChanged(IServerPlayer player, BlockPos pos, bool isMining, Block brokenBlock)
        {
            if (!TryGetCurrentHour(player, out var currentHour)) return;
            string playerUid = player.PlayerUID;
            double currentGameHours = currentHour;
            // A null block or block code is shown as "<null>" in trace lines, and the value is
            // used nowhere else.
            var blockShort = brokenBlock?.Code?.ToShortString() ?? "<null>";

            foreach (var clueEntry in probes)
            {
                string clueId = clueEntry.Key;
                var probeList = clueEntry.Value;
                bool clueIsTraced = IsTracedClue(clueId);

                for (int pi = 0; pi < probeList.Count; pi++)
                {
                    IClueProbe probe = probeList[pi];
                    if (!(probe is IBlockEventProbe bp)) continue;
                    // Unified gate: initial-trigger probes skip the slow-probe cooldown check.
                    if (!ShouldRunProbe(playerUid, clueId, currentGameHours, probe.IsInitialTrigger))
                    {
                        if (clueIsTraced)
                        {
                            // The reason is recomputed only for traced clues, so untraced clues
                            // pay nothing for it.
                            string reason = GetRunProbeRejectionReason(playerUid, clueId, currentGameHours, probe.IsInitialTrigger);
                            sapi.Logger.Notification($"[RA:probe/trace] block clue={clueId} idx={pi} " +
                                $"type={probe.GetType().Name} player={player.PlayerName} " +
                                $"isMining={isMining} block={blockShort} " +
                                $"GATED ({reason})");
                        }
                        continue;
                    }
                    var state = probeStates[MakeStateKey(clueId, pi)];
                    string summaryBefore = clueIsTraced ? probe.GetProgressSummary(playerUid, state) : "";
                    bp.OnBlockEvent(player, pos, isMining, brokenBlock, state);
                    int currentActionStages = GetCurrentActionStages(playerUid, clueId);
                    bool thresholdMet = probe.IsThresholdMet(player, state, currentActionStages);
                    if (clueIsTraced)
                    {
                        string summaryAfter = probe.GetProgressSummary(playerUid, state);
                        sapi.Logger.Notification($"[RA:probe/trace] block clue={clueId} idx={pi} " +
                            $"type={probe.GetType().Name} player={player.PlayerName} " +
                            $"isMining={isMining} block={blockShort} " +
                            $"stages={currentActionStages} " +
                            $"before=[{summaryBefore}] after=[{summaryAfter}] met={thresholdMet}");
                    }
                    if (thresholdMet)
                    {
                        HandleThresholdMet(player, probe, state, pi, probe.IsInitialTrigger);
                        break; // first probe to fire resets all, don't continue iterating
                    }
                }
            }
        }

        /// <summary>
        /// Forward an item pickup event to all registered probes that implement <see cref="IItemPickupProbe"/>.
        /// </summary>
        public void OnItemPickup(IServerPlayer player, ItemStack stack)
        {
            if (!TryGetCurrentHour(player, out var currentHour)) return;
            string playerUid = player.PlayerUID;
            double currentGameHours = currentHour;

            foreach (var clueEntry in probes)
            {
                string clueId = clueEntry.Key;
                var probeList = clueEntry.Value;

                for (int pi = 0; pi < probeList.Count; pi++)
                {
                    IClueProbe probe = probeList[pi];
                    if (!(probe is IItemPickupProbe ip)) continue;
                    // Unified gate: initial-trigger probes skip the slow-probe cooldown check.
                    if (!ShouldRunProbe(playerUid, clueId, currentGameHours, probe.IsInitialTrigger)) continue;
                    var state = probeStates[MakeStateKey(clueId, pi)];
                    ip.OnItemPickup(player, stack, state);
                    int currentActionStages = GetCurrentActionStages(playerUid, clueId);
                    if (probe.IsThresholdMet(player, state, currentActionStages))
                    {
                        HandleThresholdMet(player, probe, state, pi, probe.IsInitialTrigger);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Forward an entity kill event to all registered probes that implement <see cref="IEntityKillProbe"/>.
        /// </summary>
        public void OnEntityKilled(IServerPlayer player, Entity victim)
        {
            if (!TryGetCurrentHour(player, out var currentHour)) return;
            string playerUid = player.PlayerUID;
            double currentGameHours = currentHour;

            foreach (var clueEntry in probes)
            {
                string clueId = clueEntry.Key;
                var probeList = clueEntry.Value;

                for (int pi = 0; pi < probeList.Count; pi++)
                {
                    IClueProbe probe = probeList[pi];
                    if (!(probe is IEntityKillProbe kp)) continue;
                    // Unified gate: initial-trigger probes skip the slow-probe cooldown check.
                    if (!ShouldRunProbe(playerUid, clueId, currentGameHours, probe.IsInitialTrigger)) continue;
                    var state = probeStates[MakeStateKey(clueId, pi)];
                    kp.OnEntityKilled(player, victim, state);
                    int currentActionStages = GetCurrentActionStages(playerUid, clueId);
                    if (probe.IsThresholdMet(player, state, currentActionStages))
                    {
                        HandleThresholdMet(player, probe, state, pi, probe.IsInitialTrigger);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Forward a scroll-read event to all registered probes that implement <see cref="IScrollReadProbe"/>
        /// for the given clue.
        /// </summary>
        /// <remarks>
        /// Unlike other forwarders in this class, this one routes to a single clueId rather than
        /// iterating all probes: only the read clue's probes observe the read.
        /// </remarks>
        public void OnScrollRead(IServerPlayer player, string clueId, double currentHour)
        {
            // The hour comes from the caller rather than the calendar. Because only one clue's
            // list is walked, the first fire can end the whole method.
            if (!probes.TryGetValue(clueId, out var probeList)) return;
            for (int pi = 0; pi < probeList.Count; pi++)
            {
                IClueProbe probe = probeList[pi];

                // Probe must implement IScrollReadProbe AND be open (cooldown-gated)
                if (!(probe is IScrollReadProbe srp)) continue;
                // Unified gate: initial-trigger probes skip the slow-probe cooldown check.
                if (!ShouldRunProbe(player.PlayerUID, clueId, currentHour, probe.IsInitialTrigger)) continue;

                var state = probeStates[MakeStateKey(clueId, pi)];
                srp.OnScrollRead(player, state);
                int currentActionStages = GetCurrentActionStages(player.PlayerUID, clueId);
                if (probe.IsThresholdMet(player, state, currentActionStages))
                {
                    HandleThresholdMet(player, probe, state, pi, probe.IsInitialTrigger);
                    return; // first probe to fire resets all, don't continue iterating
                }
            }
        }

        /// <summary>
        /// Forward a damage-taken event to all registered probes that implement <see cref="IDamageTakenProbe"/>.
        /// </summary>
        public void OnDamageTaken(IServerPlayer player, float damage, DamageSource damageSource, float healthAfter, float maxHealth)
        {
            if (!TryGetCurrentHour(player, out var currentHour)) return;
            string playerUid = player.PlayerUID;
            double currentGameHours = currentHour;

            foreach (var clueEntry in probes)
            {
                string clueId = clueEntry.Key;
                var probeList = clueEntry.Value;

                for (int pi = 0; pi < probeList.Count; pi++)
                {
                    IClueProbe probe = probeList[pi];
                    if (!(probe is IDamageTakenProbe dp)) continue;
                    // Unified gate: initial-trigger probes skip the slow-probe cooldown check.
                    if (!ShouldRunProbe(playerUid, clueId, currentGameHours, probe.IsInitialTrigger)) continue;
                    var state = probeStates[MakeStateKey(clueId, pi)];
                    dp.OnDamageTaken(player, damage, damageSource, healthAfter, maxHealth, state);
                    int currentActionStages = GetCurrentActionStages(playerUid, clueId);
                    if (probe.IsThresholdMet(player, state, currentActionStages))
                    {
                        HandleThresholdMet(player, probe, state, pi, probe.IsInitialTrigger);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Forward a clothing-crafted event to all registered probes that implement <see cref="IClothingCraftProbe"/>.
        /// </summary>
        public void OnClothingCrafted(IServerPlayer player, ItemStack craftedStack)
        {
            if (!TryGetCurrentHour(player, out var currentHour)) return;
            string playerUid = player.PlayerUID;
            double currentGameHours = currentHour;

            foreach (var clueEntry in probes)
            {
                string clueId = clueEntry.Key;
                var probeList = clueEntry.Value;

                for (int pi = 0; pi < probeList.Count; pi++)
                {
                    IClueProbe probe = probeList[pi];
                    if (!(probe is IClothingCraftProbe cp)) continue;
                    // Unified gate: initial-trigger probes skip the slow-probe cooldown check.
                    if (!ShouldRunProbe(playerUid, clueId, currentGameHours, probe.IsInitialTrigger)) continue;
                    var state = probeStates[MakeStateKey(clueId, pi)];
                    cp.OnClothingCrafted(player, craftedStack, state);
                    int currentActionStages = GetCurrentActionStages(playerUid, clueId);
                    if (probe.IsThresholdMet(player, state, currentActionStages))
                    {
                        HandleThresholdMet(player, probe, state, pi, probe.IsInitialTrigger);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Forward a voluntary-item-drop event to all registered probes that implement
        /// <see cref="IItemDropProbe"/>.
        /// </summary>
        public void OnItemDropped(IServerPlayer player, ItemStack stack, Entity droppedEntity)
        {
            if (!TryGetCurrentHour(player, out var currentHour)) return;
            string playerUid = player.PlayerUID;
            double currentGameHours = currentHour;

            foreach (var clueEntry in probes)
            {
                string clueId = clueEntry.Key;
                var probeList = clueEntry.Value;

                for (int pi = 0; pi < probeList.Count; pi++)
                {
                    IClueProbe probe = probeList[pi];
                    if (!(probe is IItemDropProbe dp)) continue;
                    // Unified gate: initial-trigger probes skip the slow-probe cooldown check.
                    if (!ShouldRunProbe(playerUid, clueId, currentGameHours, probe.IsInitialTrigger)) continue;
                    var state = probeStates[MakeStateKey(clueId, pi)];
                    dp.OnItemDropped(player, stack, droppedEntity, state);
                    int currentActionStages = GetCurrentActionStages(playerUid, clueId);
                    if (probe.IsThresholdMet(player, state, currentActionStages))
                    {
                        HandleThresholdMet(player, probe, state, pi, probe.IsInitialTrigger);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Forward a door-toggle event to all registered probes that implement
        /// <see cref="IDoorInteractProbe"/>.
        /// </summary>
        public void OnDoorToggle(IServerPlayer player, BlockPos doorPos)
        {
            if (!TryGetCurrentHour(player, out var currentHour)) return;
            string playerUid = player.PlayerUID;
            double currentGameHours = currentHour;

            foreach (var clueEntry in probes)
            {
                string clueId = clueEntry.Key;
                var probeList = clueEntry.Value;

                for (int pi = 0; pi < probeList.Count; pi++)
                {
                    IClueProbe probe = probeList[pi];
                    if (!(probe is IDoorInteractProbe dp)) continue;
                    // Unified gate: initial-trigger probes skip the slow-probe cooldown check.
                    if (!ShouldRunProbe(playerUid, clueId, currentGameHours, probe.IsInitialTrigger)) continue;
                    var state = probeStates[MakeStateKey(clueId, pi)];
                    dp.OnDoorToggle(player, doorPos, state);
                    int currentActionStages = GetCurrentActionStages(playerUid, clueId);
                    if (probe.IsThresholdMet(player, state, currentActionStages))
                    {
                        HandleThresholdMet(player, probe, state, pi, probe.IsInitialTrigger);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Forward when player completes drinking liquid from container.
        /// </summary>
        public void OnLiquidDrinkComplete(IServerPlayer player, string liquidCode)
        {
            if (!TryGetCurrentHour(player, out var currentHour)) return;
            string playerUid = player.PlayerUID;
            double currentGameHours = currentHour;

            foreach (var clueEntry in probes)
            {
                string clueId = clueEntry.Key;
                var probeList = clueEntry.Value;

                for (int pi = 0; pi < probeList.Count; pi++)
                {
                    IClueProbe probe = probeList[pi];
                    if (!(probe is ILiquidDrinkProbe ldp)) continue;
                    // Unified gate: initial-trigger probes skip the slow-probe cooldown check.
                    if (!ShouldRunProbe(playerUid, clueId, currentGameHours, probe.IsInitialTrigger)) continue;
                    var state = probeStates[MakeStateKey(clueId, pi)];
                    ldp.OnLiquidDrinkComplete(player, liquidCode, state);
                    int currentActionStages = GetCurrentActionStages(playerUid, clueId);
                    if (probe.IsThresholdMet(player, state, currentActionStages))
                    {
                        HandleThresholdMet(player, probe, state, pi, probe.IsInitialTrigger);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Called when a player attempts to pick up an item but inventory cannot fit it.
        /// </summary>
        public void OnItemPickupFailed(IServerPlayer player, ItemStack rejectedStack)
        {
            if (!TryGetCurrentHour(player, out var currentHour)) return;
            string playerUid = player.PlayerUID;
            double currentGameHours = currentHour;

            foreach (var clueEntry in probes)
            {
                string clueId = clueEntry.Key;
                var probeList = clueEntry.Value;

                for (int pi = 0; pi < probeList.Count; pi++)
                {
                    IClueProbe probe = probeList[pi];
                    if (!(probe is IItemPickupFailedProbe ipfp)) continue;
                    // Unified gate: initial-trigger probes skip the slow-probe cooldown check.
                    if (!ShouldRunProbe(playerUid, clueId, currentGameHours, probe.IsInitialTrigger)) continue;
                    var state = probeStates[MakeStateKey(clueId, pi)];
                    ipfp.OnPickupFailed(player, rejectedStack, state);
                    int currentActionStages = GetCurrentActionStages(playerUid, clueId);
                    if (probe.IsThresholdMet(player, state, currentActionStages))
                    {
                        HandleThresholdMet(player, probe, state, pi, probe.IsInitialTrigger);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Forward bed-sleep events to all registered probes that implement <see cref="IBedSleepProbe"/>.
        /// </summary>
        public void OnBedSleep(IServerPlayer player, BlockPos bedPos)
        {
            if (!TryGetCurrentHour(player, out var currentHour)) return;
            string playerUid = player.PlayerUID;
            double currentGameHours = currentHour;

            foreach (var clueEntry in probes)
            {
                string clueId = clueEntry.Key;
                var probeList = clueEntry.Value;

                for (int pi = 0; pi < probeList.Count; pi++)
                {
                    IClueProbe probe = probeList[pi];
                    if (!(probe is IBedSleepProbe bsp)) continue;
                    // Unified gate: initial-trigger probes skip the slow-probe cooldown check.
                    if (!ShouldRunProbe(playerUid, clueId, currentGameHours, probe.IsInitialTrigger)) continue;
                    var state = probeStates[MakeStateKey(clueId, pi)];
                    bsp.OnBedSleep(player, bedPos, state);
                    int currentActionStages = GetCurrentActionStages(playerUid, clueId);
                    if (probe.IsThresholdMet(player, state, currentActionStages))
                    {
                        HandleThresholdMet(player, probe, state, pi, probe.IsInitialTrigger);
                        break;
                    }
                }
            }
        }

        /// <summary>Forward when a player catches a fish.</summary>
        public void OnFishCaught(IServerPlayer player, Entity caughtFish, bool isRealFish)
        {
            if (!TryGetCurrentHour(player, out var currentHour)) return;
            string playerUid = player.PlayerUID;
            double currentGameHours = currentHour;

            foreach (var clueEntry in probes)
            {
                string clueId = clueEntry.Key;
                var probeList = clueEntry.Value;

                for (int pi = 0; pi < probeList.Count; pi++)
                {
                    IClueProbe probe = probeList[pi];
                    if (!(probe is IFishCaughtProbe fcp)) continue;
                    // Unified gate: initial-trigger probes skip the slow-probe cooldown check.
                    if (!ShouldRunProbe(playerUid, clueId, currentGameHours, probe.IsInitialTrigger)) continue;
                    var state = probeStates[MakeStateKey(clueId, pi)];
                    fcp.OnFishCaught(player, caughtFish, isRealFish, state);
                    int currentActionStages = GetCurrentActionStages(playerUid, clueId);
                    if (probe.IsThresholdMet(player, state, currentActionStages))
                    {
                        HandleThresholdMet(player, probe, state, pi, probe.IsInitialTrigger);
                        break;
                    }
                }
            }
        }

        /// <summary>Forward when the Green Flash fires near a player.</summary>
        public void OnGreenFlashFired(IServerPlayer player, double flashWorldX, double flashWorldZ)
        {
            if (!TryGetCurrentHour(player, out var currentHour)) return;
            string playerUid = player.PlayerUID;
            double currentGameHours = currentHour;

            foreach (var clueEntry in probes)
            {
                string clueId = clueEntry.Key;
                var probeList = clueEntry.Value;

                for (int pi = 0; pi < probeList.Count; pi++)
                {
                    IClueProbe probe = probeList[pi];
                    if (!(probe is IGreenFlashProbe gfp)) continue;
                    // Unified gate: initial-trigger probes skip the slow-probe cooldown check.
                    if (!ShouldRunProbe(playerUid, clueId, currentGameHours, probe.IsInitialTrigger)) continue;
                    var state = probeStates[MakeStateKey(clueId, pi)];
                    gfp.OnGreenFlashFired(player, flashWorldX, flashWorldZ, state);
                    int currentActionStages = GetCurrentActionStages(playerUid, clueId);
                    if (probe.IsThresholdMet(player, state, currentActionStages))
                    {
                        HandleThresholdMet(player, probe, state, pi, probe.IsInitialTrigger);
                        break;
                    }
                }
            }
        }

        /// <summary>Forward when the player completes a crafting recipe.</summary>
        public void OnCraftingComplete(IServerPlayer player, Vintagestory.API.Common.ItemStack outputStack, string craftType)
        {
            if (!TryGetCurrentHour(player, out var currentHour)) return;
            string playerUid = player.PlayerUID;
            double currentGameHours = currentHour;

            foreach (var clueEntry in probes)
            {
                string clueId = clueEntry.Key;
                var probeList = clueEntry.Value;

                for (int pi = 0; pi < probeList.Count; pi++)
                {
                    IClueProbe probe = probeList[pi];
                    if (!(probe is ICraftingCompleteProbe ccp)) continue;
                    if (!ShouldRunProbe(playerUid, clueId, currentGameHours, probe.IsInitialTrigger)) continue;
                    var state = probeStates[MakeStateKey(clueId, pi)];
                    ccp.OnCraftingComplete(player, outputStack, craftType, state);
                    int currentActionStages = GetCurrentActionStages(playerUid, clueId);
                    if (probe.IsThresholdMet(player, state, currentActionStages))
                    {
                        HandleThresholdMet(player, probe, state, pi, probe.IsInitialTrigger);
                        break;
                    }
                }
            }
        }

        internal void StartFastTickLoop()
        {
            fastTickListenerId = sapi.Event.RegisterGameTickListener(
                OnServerFastTick,
                (int)(FAST_TICK_INTERVAL_SECONDS * 1000),
                0);
        }

        internal void StopFastTickLoop()
        {
            sapi.Event.UnregisterGameTickListener(fastTickListenerId);
        }

        private void OnServerFastTick(float dt)
        {
            fastTickAccumulator += dt;
            // The listener is already registered at 50 ms. The accumulator is a second guard, and
            // the real elapsed time is passed on rather than the nominal interval.
            if (fastTickAccumulator < FAST_TICK_INTERVAL_SECONDS) return;
            float accumulated = fastTickAccumulator;
            fastTickAccumulator = 0f;

            foreach (IPlayer iplayer in sapi.World.AllOnlinePlayers)
            {
                if (!(iplayer is IServerPlayer sPlayer)) continue;
                string playerUid = sPlayer.PlayerUID;
                if (!TryGetCurrentHour(sPlayer, out var currentHour)) continue;

                foreach (var clueEntry in probes)
                {
                    string clueId = clueEntry.Key;
                    var probeList = clueEntry.Value;

                    for (int pi = 0; pi < probeList.Count; pi++)
                    {
                        IClueProbe probe = probeList[pi];
                        if (!(probe is IFastTickProbe fastProbe)) continue;
                        if (!ShouldRunProbe(playerUid, clueId, currentHour, probe.IsInitialTrigger)) continue;
                        var state = probeStates[MakeStateKey(clueId, pi)];
                        // The state changed here is only acted on when a slow tick or an event
                        // forwarder later calls IsThresholdMet for this probe. A probe that is
                        // only a fast probe never fires.
                        fastProbe.OnFastTick(sPlayer, state, accumulated);
                        // Fast ticks do not evaluate IsThresholdMet.
                    }
                }
            }
        }

        /// <summary>Persist all probe states and ritual cooldowns to world storage.</summary>
        public void SaveAll()
        {
            foreach (var kvp in probeStates)
            {
                string stateKey = kvp.Key;
                ClueProbeState state = kvp.Value;
                string key = SAVE_KEY_PREFIX + stateKey;
                var snapshot = state.ToSnapshot();
                // A failed save is logged per key, and the remaining states and the cooldowns are
                // still saved.
                if (!SaveEnvelopeIO.TrySave(sapi, key, snapshot, PROBE_STATE_SCHEMA_VERSION,
                        out var stamped, out var err))
                {
                    sapi.Logger.Error($"[RenteVo] Failed to save probe state for " +
                        $"'{stateKey}': {err}");
                }
            }
            var cooldownSnapshot = progression.CooldownsToSnapshot();
            if (!SaveEnvelopeIO.TrySave(sapi, COOLDOWN_SAVE_KEY, cooldownSnapshot, PROBE_COOLDOWNS_SCHEMA_VERSION,
                    out var stampedCd, out var errCd))
            {
                sapi.Logger.Error("[RenteVo] Failed to save cooldown data: " + errCd);
            }
        }

        /// <summary>Restore all probe states and ritual cooldowns from world storage.</summary>
        public void LoadAll()
        {
            // Load each registered probe's state — keys enumerated directly from probeStates.
            foreach (var kvp in probeStates)
            {
                string stateKey = kvp.Key;
                ClueProbeState state = kvp.Value;
                string key = SAVE_KEY_PREFIX + stateKey;
                if (SaveEnvelopeIO.TryLoad<Dictionary<string, Dictionary<string, double>>>(
                        sapi, key, PROBE_STATE_SCHEMA_VERSION,
                        out var saved, out var err) && saved != null)
                {
                    state.LoadSnapshot(saved);
                }
                else if (!err.StartsWith("no save data"))
                {
                    sapi.Logger.Notification($"[RenteVo] Probe state for '{stateKey}' not " +
                        $"loaded ({err}). Starting fresh.");
                }
            }

            // Load cooldowns; a world with none starts clear, not with the last world's.
            progression.LoadCooldownSnapshot(null);
            if (SaveEnvelopeIO.TryLoad<Dictionary<string, Dictionary<string, double>>>(
                    sapi, COOLDOWN_SAVE_KEY, PROBE_COOLDOWNS_SCHEMA_VERSION,
                    out var cooldownSaved, out var errCd) && cooldownSaved != null)
            {
                progression.LoadCooldownSnapshot(cooldownSaved);
            }
            else if (!errCd.StartsWith("no save data"))
            {
                sapi.Logger.Notification("[RenteVo] Cooldown data not loaded (" + errCd + "). Starting fresh.");
            }
        }

        /// <summary>
        /// Resolve the active Stage-0 survey stage for <paramref name="player"/>
        /// on <paramref name="clueId"/>, or null if the player or clue id is missing
        /// or the clue is not registered. Journey clues also pass the player's
        /// current journey stage for their totem.
        /// </summary>
        public int? GetSurveyStage(IServerPlayer player, string clueId)
        {
            if (player == null || string.IsNullOrEmpty(clueId)) return null;
            var clueDef = clueRegistry.Get(clueId);
            if (clueDef == null) return null;

            var playerUid = player.PlayerUID;
            // The suffix match is ordinal and case-sensitive.
            bool isJourney = IsSpiritJourneyClue(clueId);
            int journeyStage = -1;
            if (isJourney)
            {
                var totem = TotemTypeFromJourneyClue(clueId);
                // The value is -1 when the clue is not a journey clue or no journey manager
                // exists.
                journeyStage = RenteVoModSystem.JourneyManager?.GetCurrentStage(playerUid, totem) ?? -1;
            }

            return ClueSurveyResolver.ResolveSurveyStage(
                discovered: progression.HasDiscovered(playerUid, clueId),
                actionStages: GetCurrentActionStages(playerUid, clueId),
                effectiveMaxActionStages: EffectiveMaxActionStages(clueDef.Stages.Count, clueDef.RequiredActionStages),
                isJourneyClue: isJourney,
                journeyStage: journeyStage);
        }

        /// <summary>
        /// Return the survey rows every <see cref="ISurveyableProbe"/> of the clue contributes at a specific
        /// Stage-0 survey stage.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<SurveyReading> GetSurveyRowsForStage(
            IServerPlayer player, string clueId, int surveyStage)
        {
            System.Collections.Generic.List<SurveyReading> aggregated = null;
            var world = sapi.World;
            foreach (var probe in GetProbes(clueId))
            {
                if (!(probe is ISurveyableProbe sp)) continue;
                if (!sp.SurveysStage(surveyStage)) continue;
                var rows = sp.GetSurveyReadings(player, world);
                if (rows == null || rows.Count == 0) continue;
                (aggregated ?? (aggregated = new System.Collections.Generic.List<SurveyReading>()))
                    .AddRange(rows);
            }
            // The cast gives both operands of ?? the same type. Callers with no rows get the
            // shared empty array rather than a new list.
            return aggregated ?? (System.Collections.Generic.IReadOnlyList<SurveyReading>)System.Array.Empty<SurveyReading>();
        }

        /// <summary>
        /// Convenience wrapper: resolve current Stage-0 stage then resolve rows for it.
        /// Returns empty if stage resolution fails.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<SurveyReading> GetSurveyRows(
            IServerPlayer player, string clueId)
        {
            var stage = GetSurveyStage(player, clueId);
            if (stage == null)
                return System.Array.Empty<SurveyReading>();
            return GetSurveyRowsForStage(player, clueId, stage.Value);
        }

        /// <summary>
        /// Look up the RitualId for a clue, or null if the clue is not registered.
        /// </summary>
        public string GetRitualIdForClue(string clueId)
        {
            var def = clueRegistry.Get(clueId);
            return def?.RitualId;
        }

        // Number of action stages a clue needs: the larger of its defined stages minus one
        // and its required action stage count.
        private static int EffectiveMaxActionStages(int stageCount, int requiredActionStages)
        {
            // For example, 4 stages with a requirement of 2 give 3, and 4 stages with a
            // requirement of 5 give 5. With no stages, the requirement alone decides.
            return Math.Max(stageCount - 1, requiredActionStages);
        }

        /// <summary>
        /// True for <c>&lt;totem&gt;-journey</c> carrier clues that belong to the Spirit Journey.
        /// </summary>
        private static bool IsSpiritJourneyClue(string clueId)
            => clueId.EndsWith(JourneyClueSuffix, StringComparison.Ordinal);

        /// <summary>
        /// Strip the <c>-journey</c> suffix from a carrier clue id to recover the bare totem id used by
        /// <see cref="SpiritJourneyManager"/> (e.g. <c>"smith"</c> from <c>"smith-journey"</c>).
        /// Caller must verify <see cref="IsSpiritJourneyClue"/> first.
        /// </summary>
        private static string TotemTypeFromJourneyClue(string clueId)
            => clueId.Substring(0, clueId.Length - JourneyClueSuffix.Length);

        // -------------------- Clue Path Trace (RA:probe/trace) --------------------

        /// <summary>
        /// Runtime diagnostic trace set. <c>null</c> (or empty) means tracing is off; a non-empty
        /// set means the loggers below emit verbose <c>[RA:probe/trace]</c> lines for traced clues.
        /// </summary>
        private static volatile HashSet<string> tracedClueIds;

        /// <summary>Quick check used at every trace-logger entry-point to skip work when not targeted.</summary>
        public static bool IsTracedClue(string clueId)
        {
            // The volatile field is read once into a local, so a concurrent swap or clear cannot
            // null it between the check and Contains.
            var s = tracedClueIds;
            return s != null && s.Contains(clueId);
        }

        public static bool IsTraceActive
        {
            get
            {
                var s = tracedClueIds;
                return s != null && s.Count > 0;
            }
        }

        public static IReadOnlyList<string> ActiveTraceClueIds
        {
            get
            {
                var s = tracedClueIds;
                // A sorted copy is returned, so callers never hold the live set.
                return s == null ? new List<string>() : new List<string>(s.OrderBy(t => t, StringComparer.Ordinal));
            }
        }

        public static int AddTracedClue(string clueId)
        {
            var next = tracedClueIds ?? new HashSet<string>();
            next.Add(clueId);
            tracedClueIds = next;
            return next.Count;
        }

        public static int RemoveTracedClue(string clueId)
        {
            var current = tracedClueIds;
            if (current == null) return 0;
            current.Remove(clueId);
            if (current.Count == 0)
            {
                tracedClueIds = null;
                return 0;
            }
            tracedClueIds = current;
            return current.Count;
        }

        public static void ClearTracedClues()
        {
            // Setting the field to null turns tracing off for every clue at once, and
            // IsTraceActive then reports false.
            tracedClueIds = null;
        }

        /// <summary>
        /// Human-readable explanation for why the slow-tick probe gate rejected this player.
        /// Pure diagnostic; mirrors the branching in <see cref="ShouldProbe"/>.
        /// </summary>
        private string GetShouldProbeRejectionReason(string playerUid, string clueId, double currentGameHours)
        {
            if (!progression.HasDiscovered(playerUid, clueId)) return "not discovered";

            var clueDef = clueRegistry.Get(clueId);
            if (clueDef == null) return "no clueDef in registry";

            // The checks run in a different order from ShouldProbe but give the same verdict. The
            // maximum is computed first only for the message text.
            var maxStage = EffectiveMaxActionStages(clueDef.Stages.Count, clueDef.RequiredActionStages);
            if (!progression.TryGetProgress(playerUid, clueId, out var progress))
                return "no progress entry";
            if (progress.ActionStages >= maxStage)
                return $"already maxed (action={progress.ActionStages}>=max={maxStage})";

            string ritualId = clueDef.RitualId;
            float effectiveCooldownHours = GetEffectiveAdvancementCooldownHours(ritualId);
            if (progression.IsRitualOnCooldown(playerUid, ritualId, currentGameHours, effectiveCooldownHours))
            {
                var lastAdvance = progression.GetLastAdvancementHour(playerUid, ritualId);
                // For example, a last advancement at hour 10 with a 24 h cooldown, checked at hour
                // 20, leaves 14.0 h.
                double cooldownLeft = (lastAdvance + effectiveCooldownHours) - currentGameHours;
                return $"ritual '{ritualId}' on cooldown ({cooldownLeft:F1}h left, effective={effectiveCooldownHours}h)";
            }

            return "OK";
        }

        /// <summary>
        /// Human-readable explanation for why the initial-trigger probe gate rejected this player.
        /// </summary>
        private string GetShouldProbeInitialTriggerRejectionReason(string playerUid, string clueId)
        {
            if (progression.HasDiscovered(playerUid, clueId)) return "already discovered";
            if (clueRegistry.Get(clueId) == null) return "no clueDef in registry";
            return "OK";
        }

        /// <summary>
        /// Mirrors <see cref="ShouldRunProbe"/>'s branching for diagnostic logging.
        /// </summary>
        internal string GetRunProbeRejectionReason(string playerUid, string clueId, double currentGameHours, bool isInitialTrigger)
        {
            return isInitialTrigger
                ? GetShouldProbeInitialTriggerRejectionReason(playerUid, clueId)
                : GetShouldProbeRejectionReason(playerUid, clueId, currentGameHours);
        }

        internal void LogGatedTick(IServerPlayer player, string clueId, int probeIndex, IClueProbe probe, double currentGameHours)
        {
            string reason = GetRunProbeRejectionReason(player.PlayerUID, clueId, currentGameHours, probe.IsInitialTrigger);
            sapi.Logger.Notification($"[RA:probe/trace] tick clue={clueId} idx={probeIndex} " +
                $"type={probe.GetType().Name} player={player.PlayerName} " +
                $"GATED ({reason})");
        }

        internal void LogRanTick(IServerPlayer player, string clueId, int probeIndex, IClueProbe probe,
            string beforeSummary, string afterSummary, bool thresholdMet, int currentActionStages)
        {
            sapi.Logger.Notification($"[RA:probe/trace] tick clue={clueId} idx={probeIndex} " +
                $"type={probe.GetType().Name} player={player.PlayerName} " +
                $"stages={currentActionStages} " +
                $"before=[{beforeSummary}] after=[{afterSummary}] met={thresholdMet}");
        }
    }
}
