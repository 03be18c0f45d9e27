using System;
using System.Collections.Generic;
using System.Linq;
using RenteVo.Compat;
using RenteVo.Config;
using RenteVo.Systems;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Totem
{
    /// <summary>
    /// Manages the lifecycle of all deployed battle totems on the server.
    /// Listens for idol activation/deactivation, tracks deployed totems,
    /// runs periodic aura sweeps, and applies/removes player buffs.
    ///
    /// This is the core backend for battle totem activation. The existing
    /// BlockEntityRitualIdol handles the ritual→activation pipeline; this
    /// system hooks into it to manage the totem-specific game logic.
    /// </summary>
    public class TotemAuraRegistry : ModSystem
    {
        private ICoreServerAPI sapi;
        private TotemResonanceTracker resonanceTracker;

        // ── Deployed totem tracking ──────────────────────────────
        // Key: BlockPos.ToLong() → DeployedTotem info
        private readonly Dictionary<long, DeployedTotem> deployedTotems
            = new Dictionary<long, DeployedTotem>();

        // ── Per-player deployment index ──────────────────────────
        // playerUID → { totemType → posKey } for O(1) lookup during
        // one-per-type auto-deactivation.
        private readonly Dictionary<string, Dictionary<string, long>> playerDeployments
            = new Dictionary<string, Dictionary<string, long>>();

        // ── Effect grace timers ──────────────────────────────────
        // Players who leave aura radius start a grace timer.
        // Key: (playerUID, posKey) → expire game hours
        private readonly Dictionary<(string playerUid, long posKey), double> graceTimers
            = new Dictionary<(string, long), double>();

        // ── Active buff tracking ─────────────────────────────────
        // Which players currently have a buff from which totem
        // Key: (playerUID, totemTypeId) → posKey of the totem providing it
        private readonly Dictionary<(string playerUid, string totemType), long> activeEffects
            = new Dictionary<(string, string), long>();

        // ── Effect handlers ──────────────────────────────────────
        private readonly Dictionary<string, TotemEffectHandler> effectHandlers
            = new Dictionary<string, TotemEffectHandler>(StringComparer.OrdinalIgnoreCase);

        // ── Tick tracking ────────────────────────────────────────
        private long auraSweepListenerId;
        private long stabilityDrainListenerId;
        private RitualNetwork _network; // cached after first resolve
        public long Diag_StabilityDrainTicks, Diag_ChargeDrains;

        // ── Enrichment sync ──────────────────────────────────────
        private readonly Dictionary<string, int> _lastBuffCountByPlayer = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _lastResonanceWarnCount = new Dictionary<string, int>();

        // ── Resonance drain tracking ─────────────────────────────
        // Cached per-player drain rates computed in the 1 s stability
        // tick and consumed by the StabilityPenaltyPatch on
        // every stability-update tick.
        private readonly Dictionary<string, float> resonanceDrainRates
            = new Dictionary<string, float>();

        // Per-event diagnostic budgets (design §6.3 — High-rate source;
        // emit the first few, then announce once).
        private readonly LogBudget _stabilityDrainTraceBudget = new LogBudget(15, 5000);
        private readonly LogBudget _drainChargeTraceBudget = new LogBudget(20, 1000);

        // ── Resonance sync state ─────────────────────────────────
        private const int RESONANCE_SYNC_INTERVAL_MS = 3000; // Send every 3 seconds when totems are active
        private long _resonanceSyncListenerId;
        private readonly Dictionary<string, int> _lastResonanceHash = new Dictionary<string, int>();
        private readonly LogBudget _resonanceSuppressBudget = new LogBudget(5, 5000);
        private readonly LogBudget _resonanceSendBudget = new LogBudget(20, 1000);
        public long Diag_ResonanceSyncSuppressed, Diag_ResonanceSyncSent;

        public override double ExecuteOrder() => 1.1; // After core systems

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        // ════════════════════════════════════════════════════════
        //  Initialization
        // ════════════════════════════════════════════════════════

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;

            // Register built-in effect handlers
            RegisterHandler(new IronfangEffect());
            RegisterHandler(new StoneshearEffect());
            RegisterHandler(new TimbersawEffect());
            RegisterHandler(new FletchwindEffect());
            RegisterHandler(new BarkskinEffect());

            // Wire resonance tracker
            resonanceTracker = new Totem.TotemResonanceTracker(this, sapi);

            // Hook into ritual idol events
            RitualIdolEvents.OnIdolActivated += OnIdolActivatedHandler;
            RitualIdolEvents.OnIdolDeactivated += OnIdolDeactivatedHandler;

            // Hook into melee combat for attack drain
            MeleeHitPatch.OnPlayerMeleeHit += OnPlayerMeleeHit;

            // Hook into bow shot for ranged attack drain
            BowShotPatch.OnPlayerBowShot += OnPlayerBowShot;

            // Hook into block breaking for mining drain
            api.Event.DidBreakBlock += OnBlockBroken;

            // Register for player disconnect to clean up active effects
            api.Event.PlayerDisconnect += OnPlayerDisconnect;

            // Aura sweep timer
            var config = RenteVoModSystem.Config;
            // The sweep interval comes from config and is read once here. Changing the config
            // later does not re-register the listener.
            auraSweepListenerId = api.Event.RegisterGameTickListener(
                OnAuraSweep, config.TotemAuraSweepIntervalMs);

            // Stability drain timer (1 Hz)
            stabilityDrainListenerId = api.Event.RegisterGameTickListener(
                OnStabilityDrainTick, 1000);

            // Install stability penalty patch
            InstallStabilityPenaltyPatch(api);

            // Resonance sync timer (per-player, 3 seconds)
            RegisterResonanceSyncTick();

            api.Logger.Notification($"[RenteVo] TotemAuraRegistry armed " +
                $"(sweep={config.TotemAuraSweepIntervalMs}ms, " +
                $"handlers={effectHandlers.Count}).");
        }

        public override void Dispose()
        {
            base.Dispose();
            // The static events outlive this instance, so every handler must be unhooked.
            // Otherwise a reloaded world would run callbacks against cleared dictionaries.
            RitualIdolEvents.OnIdolActivated -= OnIdolActivatedHandler;
            RitualIdolEvents.OnIdolDeactivated -= OnIdolDeactivatedHandler;
            MeleeHitPatch.OnPlayerMeleeHit -= OnPlayerMeleeHit;
            BowShotPatch.OnPlayerBowShot -= OnPlayerBowShot;
            UninstallStabilityPenaltyPatch();

            if (sapi != null)
            {
                sapi.Event.DidBreakBlock -= OnBlockBroken;
                sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
            }

            // Remove all active effects from all players before tearing
            // down the registry, so no residual buffs/runes are left
            // behind after a world unload / hot-reload.
            RemoveAllActiveEffects();

            deployedTotems.Clear();
            playerDeployments.Clear();
            graceTimers.Clear();
            activeEffects.Clear();
            _lastResonanceHash.Clear();
        }

        // ════════════════════════════════════════════════════════
        //  Handler Registration
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// Registers a battle totem effect handler. Called from
        /// TotemAuraRegistry.StartServerSide for built-in handlers,
        /// and can be called by other mod systems to register
        /// custom/addon totem types.
        /// </summary>
        public void RegisterHandler(TotemEffectHandler handler)
        {
            // A later registration with the same type ID replaces the earlier one. Lookups ignore
            // case.
            effectHandlers[handler.TotemTypeId] = handler;
        }

        /// <summary>
        /// Gets a registered effect handler by TotemTypeId, or null.
        /// </summary>
        public TotemEffectHandler GetHandler(string totemTypeId)
        {
            return effectHandlers.TryGetValue(totemTypeId, out var handler)
                ? handler : null;
        }

        // ════════════════════════════════════════════════════════
        //  Idol Activation / Deactivation Hooks
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// Called when any ritual idol is activated. Checks if the
        /// template is a battle totem and, if so, registers it.
        /// </summary>
        private void OnIdolActivatedHandler(IdolActivatedEventArgs args)
        {
            if (args.Sapi == null) return;

            var templateReg = RenteVoModSystem.IdolTemplates;
            var template = templateReg.Get(args.Behavior.TemplateId);
            if (template == null || !template.IsBattleTotem) return;

            var totemType = template.TotemTypeId;
            if (string.IsNullOrEmpty(totemType)) return;
            // Templates whose totem type has no handler are never tracked, so every tracked totem
            // can be drained and sweeps can resolve its handler.
            if (!effectHandlers.ContainsKey(totemType)) return;

            var pos = args.Pos;
            long posKey = PackPos(pos);

            // Read charge and owner from the BlockEntity's persistent state
            var totemBehavior = sapi.World.BlockAccessor
                .GetBlockEntity(pos)?
                .GetBehavior<BEBehaviorTotem>();

            float charge;
            string ownerUid;
            if (totemBehavior != null && totemBehavior.IsTotem)
            {
                charge = totemBehavior.Charge;
                ownerUid = string.IsNullOrEmpty(totemBehavior.OwnerPlayerUid)
                    ? null
                    : totemBehavior.OwnerPlayerUid;
            }
            else
            {
                // Fallback if behavior is missing (shouldn't happen in real use)
                charge = RenteVoModSystem.Config.TotemMaxCharge;
                ownerUid = null;
                sapi.Logger.Warning(
                    $"[RA Totem] BEBehaviorTotem missing or empty at {pos}; " +
                    $"using config defaults for charge/owner.");
            }

            // One-per-type rule (design §5.1): a player may only have
            // one totem of each type deployed at a time. Auto-deactivate
            // any existing totem of the same type before registering the
            // new one — silently replaces, no inventory management.
            if (ownerUid != null)
            {
                EnforceOnePerType(ownerUid, totemType, posKey);
            }

            var deployed = new DeployedTotem
            {
                Pos = pos.Copy(),
                PosKey = posKey,
                TemplateId = template.TemplateId,
                TotemTypeId = totemType,
                Tier = args.Behavior.LastPopOffTier ?? "novice",
                Charge = charge,
                MaxCharge = RenteVoModSystem.Config.TotemMaxCharge,
                OwnerPlayerUid = ownerUid
            };

            // A reactivation at the same position overwrites the earlier record. Charge and tier
            // are reloaded from the block entity and the args.
            deployedTotems[posKey] = deployed;
            InvalidateResonanceHash(ownerUid);

            ModLog.Debug(
                sapi.Logger,
                $"Deployed {totemType} totem at {pos} " +
                $"(charge={charge:F1}, owner={ownerUid ?? "unknown"})");

            // Resonance threshold warning: notify the
            // player once when they cross into ≥3 deployed totems,
            // i.e. their resonance computation actually starts
            // contributing. Suppress on chunk-load reattach replays —
            // those are restarts of existing totems, not new deploys.
            if (ownerUid != null &&
                playerDeployments.TryGetValue(ownerUid, out var playerTypes))
            {
                // Load replays still update the recorded count below. A reload therefore sets the
                // baseline without a message.
                bool isReactivation = args.Reason == IdolActivationReason.Load;
                int previousCount = _lastResonanceWarnCount
                    .TryGetValue(ownerUid, out int prev) ? prev : 0;
                // The warning fires only when the count reaches 3 or more and is higher than the
                // last count recorded. Going from 3 to 4 warns again, but dropping and returning
                // to the same count does not.
                bool crossedThreshold =
                    playerTypes.Count >= 3 &&
                    playerTypes.Count > previousCount;

                if (!isReactivation && crossedThreshold)
                {
                    var owner = sapi.World.PlayerByUid(ownerUid) as IServerPlayer;
                    owner?.SendMessage(
                        GlobalConstants.GeneralChatGroup,
                        $"You now have {playerTypes.Count} active totems. " +
                        $"Resonance penalties are increasing your charge drain " +
                        $"and temporal stability loss.",
                        EnumChatType.Notification);
                    ModLog.RitualEvent(sapi.Logger, "resonance-threshold",
                        $"player={ownerUid} crossed resonance threshold: " +
                        $"deployed={playerTypes.Count} types, " +
                        $"newest={totemType} at {pos}");
                }
                // This runs for load replays as well as new deploys, so the baseline always
                // matches the current index size.
                _lastResonanceWarnCount[ownerUid] = playerTypes.Count;
            }
        }

        /// <summary>
        /// Called when any ritual idol is deactivated. If the
        /// deactivated idol was a tracked totem, remove its effects
        /// from all affected players.
        /// </summary>
        private void OnIdolDeactivatedHandler(IdolDeactivatedEventArgs args)
        {
            if (args.Sapi == null) return;

            long posKey = PackPos(args.Pos);
            if (!deployedTotems.TryGetValue(posKey, out var totem)) return;

            // Remove all effects this totem was providing
            RemoveEffectsForTotem(posKey, totem.TotemTypeId);

            // Clear from per-player deployment index — only if this
            // exact position is the one currently mapped (guards against
            // races where a new totem of the same type was deployed at
            // a different position before this handler fired).
            if (totem.OwnerPlayerUid != null &&
                playerDeployments.TryGetValue(totem.OwnerPlayerUid,
                                              out var playerTypes))
            {
                // The entry is removed only when it still points at this position. If a newer
                // totem of the same type has already replaced it, the newer mapping stays.
                if (playerTypes.TryGetValue(totem.TotemTypeId, out long mappedPosKey) &&
                    mappedPosKey == posKey)
                {
                    playerTypes.Remove(totem.TotemTypeId);
                }

                // If this was the last deactivation for this player,
                // clean up the warn-count tracker too so a fresh
                // threshold-cross event later still warns properly.
                if (playerTypes.Count > 0)
                    _lastResonanceWarnCount[totem.OwnerPlayerUid] = playerTypes.Count;
                else
                    _lastResonanceWarnCount.Remove(totem.OwnerPlayerUid);
            }

            deployedTotems.Remove(posKey);
            InvalidateResonanceHash(totem.OwnerPlayerUid);
            ModLog.Debug(sapi.Logger,
                $"Removed {totem.TotemTypeId} totem at {args.Pos} " +
                $"(reason={args.Reason})");
        }

        /// <summary>
        /// Enforce the one-per-type-per-player rule at deploy time.
        /// If the player already has a totem of the same type deployed
        /// and that deployment is a different position than the new
        /// one, deactivate the prior one silently.
        ///
        /// Called from OnIdolActivatedHandler after position validation
        /// but before registering the new DeployedTotem.
        /// </summary>
        private void EnforceOnePerType(string playerUid, string totemType, long newPosKey)
        {
            if (!playerDeployments.TryGetValue(playerUid, out var playerTypes))
            {
                playerTypes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                playerDeployments[playerUid] = playerTypes;
            }

            if (playerTypes.TryGetValue(totemType, out long priorPosKey))
            {
                // When the same position is reactivated, the old record is not removed here. The
                // caller's dictionary assignment overwrites it, so it is never counted twice.
                if (priorPosKey != newPosKey)
                {
                    // Prior deployment exists at a different position — remove it.
                    if (deployedTotems.TryGetValue(priorPosKey, out var prior))
                    {
                        RemoveEffectsForTotem(priorPosKey, prior.TotemTypeId);
                        deployedTotems.Remove(priorPosKey);
                        ModLog.Debug(sapi.Logger,
                            $"Auto-deactivated prior {totemType} " +
                            $"totem at {prior.Pos} (one-per-type rule)");
                    }
                }
                // If priorPosKey == newPosKey, it's a re-activation at the
                // same position (idol slot replace) — no-op; the index will
                // be re-assigned below.
            }

            playerTypes[totemType] = newPosKey;
        }

        // ════════════════════════════════════════════════════════
        //  Aura Sweep — Player Buff Management
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// Periodic sweep that checks all online players against all
        /// deployed totems and applies/removes buffs accordingly.
        ///
        /// Three states per (player, totemTypeId) pair:
        ///   1. Player inside aura + effect not active → apply
        ///   2. Player outside aura + effect active + not in grace → start grace
        ///   3. Player outside aura + effect active + grace expired → remove
        /// </summary>
        private void OnAuraSweep(float dt)
        {
            if (sapi == null || deployedTotems.Count == 0) return;

            var config = RenteVoModSystem.Config;
            double totalHours = sapi.World.Calendar.TotalHours;

            foreach (IPlayer player in sapi.World.AllOnlinePlayers)
            {
                if (player.Entity == null) continue;

                string playerUid = player.PlayerUID;
                var playerPos = player.Entity.Pos.XYZ;
                // Track whether any buff state changed this sweep so we can
                // push one consolidated packet to the HUD instead of staying
                // silent for the duration of the session.
                bool buffsChanged = false;

                // Check against each deployed totem
                foreach (var kvp in deployedTotems)
                {
                    var totem = kvp.Value;

                    // Depleted totems provide no aura benefit
                    if (totem.Charge <= 0) continue;

                    if (!effectHandlers.TryGetValue(
                        totem.TotemTypeId, out var handler)) continue;

                    // Check distance
                    float radius = GetAuraRadius(totem, config);
                    float halfHeight = config.TotemAuraHalfHeight;

                    // Distances are measured from the block centre (+0.5 on each axis). Range is a
                    // vertical slab of ±halfHeight combined with a horizontal circle, not a
                    // sphere. The 3D distance is computed for logging only.
                    double dy = playerPos.Y - (totem.Pos.Y + 0.5);
                    bool verticalInRange = Math.Abs(dy) <= halfHeight;

                    double dx = playerPos.X - (totem.Pos.X + 0.5);
                    double dz = playerPos.Z - (totem.Pos.Z + 0.5);
                    double distSq = dx * dx + dz * dz;
                    // Comparing squared values avoids a square root. The radius is widened to
                    // double before squaring so the product is not rounded in float.
                    bool horizontalInRange = distSq <= (double)radius * radius;

                    bool inRange = verticalInRange && horizontalInRange;
                    double totalDist = Math.Sqrt(distSq + dy * dy);

                    var effectKey = (playerUid, totem.TotemTypeId);
                    var graceKey = (playerUid, totem.PosKey);
                    bool alreadyActive = activeEffects.ContainsKey(effectKey);

                    if (inRange)
                    {
                        // Player is within aura
                        graceTimers.Remove(graceKey);

                        // A buff type is applied at most once per player, even when several totems
                        // of that type cover them. The first totem seen in dictionary order
                        // becomes the recorded provider.
                        if (!alreadyActive)
                        {
                            // Apply the buff
                            handler.Apply(player.Entity, config);
                            activeEffects[effectKey] = totem.PosKey;
                            buffsChanged = true;
                            ModLog.Debug(sapi.Logger,
                                $"Aura sweep: applying {totem.TotemTypeId} " +
                                $"effect to {player.PlayerName} (dist={totalDist:F1})");
                        }
                    }
                    else
                    {
                        // Player is outside aura
                        if (alreadyActive && activeEffects[effectKey] == totem.PosKey)
                        {
                            // The first sweep outside the radius only starts the timer. Removal
                            // happens on a later sweep once TotalHours reaches the deadline, so
                            // the buff can outlast the grace period by up to one sweep interval.
                            if (!graceTimers.TryGetValue(graceKey, out double graceExpire))
                            {
                                // Grace timer is an absolute deadline stored in
                                // the calendar's TotalHours timebase — convert
                                // the seconds-valued config into hours before
                                // adding so the deadline matches the timebase
                                // of every later comparison (which is in hours).
                                double graceHours = config.TotemGracePeriodSeconds
                                    * sapi.World.Calendar.SpeedOfTime
                                    * sapi.World.Calendar.CalendarSpeedMul / 3600.0;
                                // The real seconds are scaled by the calendar's time speed into
                                // game hours, so the deadline lasts the configured real duration.
                                graceTimers[graceKey] = totalHours + graceHours;
                                ModLog.Debug(sapi.Logger,
                                    $"Aura sweep: grace started for {player.PlayerName} " +
                                    $"on {totem.TotemTypeId} (left radius)");
                            }
                            else if (totalHours >= graceExpire)
                            {
                                // Grace period expired — remove effect
                                handler.Remove(player.Entity);
                                activeEffects.Remove(effectKey);
                                graceTimers.Remove(graceKey);
                                buffsChanged = true;
                                ModLog.Debug(sapi.Logger,
                                    $"Aura sweep: grace expired for {player.PlayerName} " +
                                    $"on {totem.TotemTypeId}, removing effect");
                            }
                        }
                    }
                } // end foreach totem

                // Send updated buff state to the player's client
                if (buffsChanged)
                {
                    var serverPlayer = player as IServerPlayer;
                    if (serverPlayer != null)
                    {
                        SendBuffStateToPlayer(serverPlayer, playerUid, config);
                    }
                }

            } // end foreach player
        }

        /// <summary>
        /// Build and send a TotemBuffStatePacket to a player's client.
        /// Called after aura sweep detects buff changes.
        /// </summary>
        private void SendBuffStateToPlayer(IServerPlayer sp, string playerUid, RitualConfig config)
        {
            // The network is cached once it has been resolved. While it is still null, each call
            // tries again, and a send is dropped silently.
            if (_network == null)
                _network = RenteVoModSystem.RitualNet;
            if (_network == null) return;

            var packet = new TotemBuffStatePacket();

            foreach (var kvp in activeEffects)
            {
                // The packet carries the player's complete current buff list, not a delta, so the
                // client can replace its state wholesale.
                if (kvp.Key.playerUid != playerUid) continue;

                var totemType = kvp.Key.totemType;
                if (!effectHandlers.TryGetValue(totemType, out var handler))
                    continue;

                // Resolve the deployed totem behind this buff so the
                // Totems panel can render a live icon for it. posKey
                // is the value stashed in activeEffects when the buff
                // was applied; deployedTotems normally still has that
                // record (the player's effect only survives until the
                // totem deactivates), so a null-lookup here means the
                // entry came in on a one-tick gap between deactivation
                // and aura-sweep cleanup. Empty TemplateId in that
                // case and the panel just hides the icon.
                string templateId = "";
                // The lookup can miss between a deactivation and cleanup. TemplateId then stays
                // empty and the panel hides the icon.
                if (deployedTotems.TryGetValue(kvp.Value, out var deployed))
                {
                    templateId = deployed.TemplateId;
                }

                packet.ActiveBuffs.Add(new TotemBuffEntry
                {
                    TotemTypeId = totemType,
                    DisplayName = handler.DisplayName,
                    BuffDescription = handler.GetBuffDescription(config),
                    TemplateId = templateId
                });
            }

            _network.SendTotemBuffState(sp, packet);
        }
        /// <summary>
        /// Build a one-pass Dictionary&lt;uid, IServerPlayer&gt; snapshot of
        /// online players. AllOnlinePlayers returns IPlayer[]; iterating
        /// inner loops with PlayerByUid(string) is O(n) per call and
        /// O(n²) when fired per-totem per-effect-type.
        /// </summary>
        private Dictionary<string, IServerPlayer> BuildOnlinePlayerIndex()
        {
            var allOnline = sapi?.World.AllOnlinePlayers;
            if (allOnline == null || allOnline.Length == 0)
            {
                return new Dictionary<string, IServerPlayer>(0, StringComparer.Ordinal);
            }

            var idx = new Dictionary<string, IServerPlayer>(allOnline.Length, StringComparer.Ordinal);
            foreach (IPlayer p in allOnline)
            {
                // Entries without a UID, and non-server players, are skipped. The ordinal comparer
                // matches the exact-string UID comparisons used elsewhere.
                if (p is IServerPlayer sp && !string.IsNullOrEmpty(p.PlayerUID))
                {
                    idx[p.PlayerUID] = sp;
                }
            }
            return idx;
        }

        /// <summary>
        /// Remove all player effects provided by a specific totem
        /// (used when the totem is deactivated/removed).
        /// </summary>
        private void RemoveEffectsForTotem(long posKey, string totemType)
        {
            // Without a registered handler the effects cannot be removed, so both activeEffects
            // and the grace timers are left untouched.
            if (!effectHandlers.TryGetValue(totemType, out var handler)) return;

            var toRemove = new List<(string playerUid, string totemType)>();
            foreach (var kvp in activeEffects)
            {
                if (kvp.Key.totemType == totemType && kvp.Value == posKey)
                {
                    toRemove.Add(kvp.Key);
                }
            }

            if (toRemove.Count > 0)
            {
                // One-pass player index built once per call instead of
                // per-entry PlayerByUid(); RemoveEffectsForTotem can fire
                // for every totem-activation surge (e.g. server restart
                // with many resonating totems).
                var playerIndex = BuildOnlinePlayerIndex();
                var config = RenteVoModSystem.Config;
                var affectedPlayers = new HashSet<string>();

                foreach (var entry in toRemove)
                {
                    if (playerIndex.TryGetValue(entry.playerUid, out var player) &&
                        player?.Entity != null)
                    {
                        handler.Remove(player.Entity);
                        affectedPlayers.Add(entry.playerUid);
                    }
                    // The entry is removed even when the player is offline or has no entity. The
                    // handler's Remove is then never called for that entity.
                    activeEffects.Remove(entry);
                }

                // Push the fresh HUD state to every player we just stripped
                // so the buffs panel doesn't keep showing the totem we
                // removed until they next die/reconnect.
                foreach (string uid in affectedPlayers)
                {
                    if (playerIndex.TryGetValue(uid, out var sp))
                    {
                        SendBuffStateToPlayer(sp, uid, config);
                    }
                }
            }

            // Clean up grace timers for this totem
            var graceToRemove = new List<(string playerUid, long posKey)>();
            // Grace timers are keyed by position, so every player's pending grace for this totem
            // is dropped as well.
            foreach (var kvp in graceTimers)
            {
                if (kvp.Key.posKey == posKey)
                    graceToRemove.Add(kvp.Key);
            }
            foreach (var key in graceToRemove)
                graceTimers.Remove(key);
        }

        /// <summary>
        /// Remove all active battle totem effects for all players.
        /// Called on Dispose to ensure no residual buffs/runes/etc. persist when
        /// the totem registry is torn down (e.g. world unload or hot-reload).
        /// </summary>
        private void RemoveAllActiveEffects()
        {
            if (activeEffects.Count == 0) return;

            var playerIndex = BuildOnlinePlayerIndex();

            // The dictionary is only read inside this loop and is cleared after it, so it is never
            // changed during enumeration.
            foreach (var kvp in activeEffects)
            {
                if (!effectHandlers.TryGetValue(kvp.Key.totemType, out var handler))
                    continue;

                if (playerIndex.TryGetValue(kvp.Key.playerUid, out var player) &&
                    player?.Entity != null)
                {
                    handler.Remove(player.Entity);
                }
            }

            activeEffects.Clear();
        }

        /// <summary>
        /// Clean up all buffs when a player disconnects.
        /// </summary>
        private void OnPlayerDisconnect(IServerPlayer player)
        {
            string playerUid = player.PlayerUID;
            var toRemove = new List<(string, string)>();

            foreach (var key in activeEffects.Keys)
            {
                if (key.playerUid == playerUid)
                    toRemove.Add(key);
            }

            int removedCount = toRemove.Count;
            // Only the tracking entries are dropped here; the handler's Remove is not called for a
            // leaving player. A buff on the saved entity is not stripped by this method.
            foreach (var key in toRemove)
                activeEffects.Remove(key);

            // Clean up grace timers
            var graceToRemove = new List<(string, long)>();
            foreach (var key in graceTimers.Keys)
            {
                if (key.Item1 == playerUid)
                    graceToRemove.Add(key);
            }
            foreach (var key in graceToRemove)
                graceTimers.Remove(key);

            InvalidateResonanceHash(playerUid);

            if (removedCount > 0)
            {
                if (sapi?.Logger != null)
                    ModLog.Debug(sapi.Logger,
                        $"Player {player.PlayerName} disconnected, cleaning up {removedCount} active effect(s)");
            }
        }

        // ════════════════════════════════════════════════════════
        //  Helpers
        // ════════════════════════════════════════════════════════

        private static long PackPos(BlockPos pos)
            => BlockPosUtil.PackBlockPos(pos);

        /// <summary>
        /// Public read-only view of all currently deployed totems,
        /// keyed by packed BlockPos. Used by the diagnostic command
        /// (design §11.2 /ra totem list) and other read-only consumers.
        /// The returned dictionary is the live tracker state — callers
        /// must not mutate it.
        /// </summary>
        public IReadOnlyDictionary<long, DeployedTotem> AllDeployed => deployedTotems;

        /// <summary>
        /// Find the nearest deployed totem to a given position.
        /// Used by the dowsing rod.
        /// Returns null if no totems are deployed.
        /// </summary>
        public DeployedTotem FindNearest(Vec3d fromPos)
        {
            DeployedTotem nearest = null;
            double nearestDist = double.MaxValue;

            foreach (var totem in deployedTotems.Values)
            {
                // The squared distance is enough for ranking and avoids a square root. Block
                // corners are used here rather than centres.
                double dist = totem.Pos.DistanceSqTo(fromPos.X, fromPos.Y, fromPos.Z);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = totem;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Get all totems deployed by a specific player.
        /// Used by the compass to filter by owner.
        /// </summary>
        public IEnumerable<DeployedTotem> GetPlayerDeployedTotems(string playerUid)
        {
            if (string.IsNullOrEmpty(playerUid))
                return Enumerable.Empty<DeployedTotem>();

            // This is evaluated lazily over the live dictionary. Callers that iterate later see
            // the state at that moment, and changing deployedTotems during enumeration throws.
            return deployedTotems.Values.Where(totem =>
                totem.OwnerPlayerUid == playerUid);
        }

        /// <summary>
        /// Get the aura radius for a deployed totem. Template-specific
        /// radius from §15.2 takes precedence over the config default;
        /// falls back to the config default if the template doesn't
        /// declare a positive effectRadius.
        /// </summary>
        public float GetAuraRadius(DeployedTotem totem, RitualConfig config)
        {
            var registry = RenteVoModSystem.IdolTemplates;
            var template = registry.Get(totem.TemplateId);
            if (template != null)
            {
                float templateRadius = template.GetEffectRadius(totem.Tier);
                // A template radius of zero or less falls back to the config default for that
                // template.
                if (templateRadius > 0f)
                    return templateRadius;
            }
            return config.TotemAuraRadius;
        }

        // ════════════════════════════════════════════════════════
        //  Stability Penalty
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// Installs the StabilityPenaltyPatch static callback for drain
        /// modification.
        /// </summary>
        internal void InstallStabilityPenaltyPatch(ICoreServerAPI api)
        {
            // Per-player scaling via GetDrainRateForPlayer.
            StabilityPenaltyPatch.GetDrainRateForPlayer = playerUid =>
            {
                // Players with no cached rate get 0, which leaves their stability drain unchanged.
                // The values are refreshed by the 1 Hz stability tick.
                return resonanceDrainRates.TryGetValue(playerUid, out float rate)
                    ? rate : 0f;
            };

            StabilityPenaltyInstaller.Install(api);
            api.Logger.Notification("[RenteVo] Resonance stability drain patch installed.");
        }

        internal void UninstallStabilityPenaltyPatch()
        {
            StabilityPenaltyInstaller.Uninstall();
            // The rates are cleared after uninstalling so that a later reinstall does not start
            // from old per-player values.
            resonanceDrainRates.Clear();
        }

        // ════════════════════════════════════════════════════════
        //  Charge Drain Hooks
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// Drain charge from all totems near a player for a given
        /// action. Called from the melee, bow and block-break hooks.
        /// </summary>
        public void TryDrainForAction(IServerPlayer byPlayer, TotemDrainAction action)
        {
            if (byPlayer?.Entity == null || deployedTotems.Count == 0) return;

            Vec3d playerPos = byPlayer.Entity.Pos.XYZ;
            var config = RenteVoModSystem.Config;

            var checked_ = new List<string>();      // types we looked at
            var applied = new List<string>();       // types that actually drained

            foreach (var kvp in deployedTotems)
            {
                var totem = kvp.Value;
                checked_.Add(totem.TotemTypeId);
                // Every totem counts as checked before the charge, handler and range filters run,
                // so the log shows both sets.
                if (totem.Charge <= 0) continue;
                if (!effectHandlers.TryGetValue(totem.TotemTypeId, out var handler)) continue;

                float drainCost = handler.GetDrainCost(action, config);
                if (drainCost <= 0) continue;

                // Scale drain by totem tier
                drainCost *= GetTierDrainMultiplier(totem.Tier, config);

                // Check distance — uses the same template-aware radius
                // as the aura sweep so combat drain and aura application
                // agree on the totem's effective range.
                float radius = GetAuraRadius(totem, config);
                float halfHeight = config.TotemAuraHalfHeight;

                double dy = playerPos.Y - (totem.Pos.Y + 0.5);
                // This uses the same slab-and-circle test as the aura sweep, so drain falls on
                // exactly those totems whose aura covers the player.
                if (Math.Abs(dy) > halfHeight) continue;

                double dx = playerPos.X - (totem.Pos.X + 0.5);
                double dz = playerPos.Z - (totem.Pos.Z + 0.5);
                if (dx * dx + dz * dz > (double)radius * radius) continue;

                applied.Add(totem.TotemTypeId);
                DrainCharge(totem, drainCost, handler, byPlayer);
            }

            if (applied.Count > 0)
            {
                if (sapi?.Logger != null)
                    ModLog.Debug(sapi.Logger,
                        $"TryDrainForAction: {action} player={byPlayer.PlayerName} " +
                        $"checked=[{string.Join(",", checked_)}] applied=[{string.Join(",", applied)}]");
            }
        }

        private void OnBlockBroken(IServerPlayer byPlayer, int oldBlockId, BlockSelection blockSel)
        {
            TryDrainForAction(byPlayer, TotemDrainAction.BlockMined);
        }

        private void OnPlayerMeleeHit(IServerPlayer attacker)
        {
            TryDrainForAction(attacker, TotemDrainAction.MeleeSwing);
        }

        private void OnPlayerBowShot(IServerPlayer shooter)
        {
            TryDrainForAction(shooter, TotemDrainAction.RangedShot);
        }

        private void DrainCharge(DeployedTotem totem, float amount,
                                 TotemEffectHandler handler,
                                 IServerPlayer byPlayer)
        {
            float before = totem.Charge;

            // Apply resonance-based drain multiplier if the player has
            // other totems nearby. The multiplier is computed by
            // TotemResonanceTracker.
            float resonanceMul = 1.0f;
            if (resonanceTracker != null &&
                byPlayer?.Entity != null)
            {
                resonanceMul = resonanceTracker.GetDrainMultiplier(
                    byPlayer.PlayerUID,
                    byPlayer.Entity.Pos.XYZ,
                    RenteVoModSystem.Config);
            }
            // Worked example: a base cost of 2, a tier multiplier of 0.75 (already applied by the
            // caller) and a resonance multiplier of 1.5 give 2 × 0.75 × 1.5 = 2.25 charge removed.
            float effectiveDrain = amount * resonanceMul;

            // The in-memory charge is updated first. When a block entity with the behaviour is
            // present, its value replaces the local one after draining, so persisted state wins.
            totem.Charge = Math.Max(0, totem.Charge - effectiveDrain);
            Diag_ChargeDrains++;

            if (RenteVoModSystem.Config.VerboseLogging &&
                sapi?.Logger != null)
            {
                switch (_drainChargeTraceBudget.Next())
                {
                    case LogVerdict.Emit:
                        var cfg = RenteVoModSystem.Config;
                        var tierMul = GetTierDrainMultiplier(totem.Tier, cfg);
                        ModLog.Debug(sapi.Logger,
                            $"[RA:totem/drain] {totem.TotemTypeId} " +
                            $"cost={amount:F4} tierMul={tierMul:F2} resonMul={resonanceMul:F2} " +
                            $"final={effectiveDrain:F4} charge: {before:F1} -> {totem.Charge:F1}");
                        break;
                    case LogVerdict.Announce:
                        ModLog.Debug(sapi.Logger,
                            $"[RA:totem/drain] budget of {_drainChargeTraceBudget.Budget} lines " +
                            $"spent; further drains counted only in Diag_ChargeDrains. " +
                            $"Live charge is readable with /ra totem info.");
                        break;
                }
            }

            // Persist back to block entity via behavior
            var totemBehavior = sapi.World.BlockAccessor
                .GetBlockEntity(totem.Pos)?
                .GetBehavior<BEBehaviorTotem>();

            if (totemBehavior != null)
            {
                totemBehavior.DrainCharge(effectiveDrain);
                totem.Charge = totemBehavior.Charge;
            }

            // This can only trigger on the drain that first reaches zero. Totems that are already
            // depleted are skipped by the callers, so the owner is notified once per depletion.
            if (totem.Charge <= 0)
            {
                ModLog.Debug(sapi.Logger,
                    $"[RA:totem/drain] {totem.TotemTypeId} at {totem.Pos} depleted!");
                NotifyOwnerOfDepletion(totem);
                RemoveEffectsForTotem(totem.PosKey, totem.TotemTypeId);
            }
        }

        /// <summary>
        /// Recharge a totem to full. Called from the idol right-click handler.
        /// </summary>
        public void RechargeTotem(BlockPos pos)
        {
            long posKey = PackPos(pos);
            if (!deployedTotems.TryGetValue(posKey, out var totem)) return;

            // If the block entity is missing, only the in-memory charge is refilled. RechargeTotem
            // does not restore buffs; the next aura sweep reapplies them.
            totem.Charge = totem.MaxCharge;

            // Persist to BE
            var totemBehavior = sapi.World.BlockAccessor
                .GetBlockEntity(pos)?
                .GetBehavior<BEBehaviorTotem>();

            if (totemBehavior != null)
            {
                totemBehavior.SetCharge(totem.MaxCharge, totem.MaxCharge);
            }

            ModLog.Debug(sapi.Logger,
                $"Recharged {totem.TotemTypeId} at {pos} " +
                $"to {totem.Charge:F1}");
        }

        /// <summary>
        /// Drain a totem by a specific amount. Used by resonance logic
        /// for periodic drain from nearby resonance totems.
        /// </summary>
        public void DrainTotemPublic(BlockPos pos, float amount)
        {
            long posKey = PackPos(pos);
            if (!deployedTotems.TryGetValue(posKey, out var totem)) return;

            // Only drain totems that have a registered effect handler
            if (!effectHandlers.TryGetValue(totem.TotemTypeId, out var handler)) return;

            float before = totem.Charge;
            // No tier or resonance scaling is applied here. The amount is used exactly as the
            // caller passes it.
            totem.Charge = Math.Max(0, totem.Charge - amount);

            if (RenteVoModSystem.Config.VerboseLogging && sapi?.Logger != null)
            {
                ModLog.Debug(sapi.Logger,
                    $"DrainTotemPublic: {totem.TotemTypeId} " +
                    $"amount={amount:F4} charge: {before:F1} -> {totem.Charge:F1}");
            }

            var totemBehavior = sapi.World.BlockAccessor
                .GetBlockEntity(totem.Pos)?
                .GetBehavior<BEBehaviorTotem>();

            if (totemBehavior != null)
            {
                totemBehavior.DrainCharge(amount);
                // When the block entity is missing, for example in an unloaded chunk, only the
                // in-memory value is lowered. The two can then differ until the next activation
                // reads the block entity again.
                totem.Charge = totemBehavior.Charge;
            }

            if (totem.Charge <= 0)
            {
                ModLog.Debug(sapi.Logger,
                    $"[RA:totem/drain] {totem.TotemTypeId} at {totem.Pos} depleted!");
                NotifyOwnerOfDepletion(totem);
                RemoveEffectsForTotem(totem.PosKey, totem.TotemTypeId);
            }
        }

        // ════════════════════════════════════════════════════════
        //  Resonance Stability Drain Tick
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// Runs at 1 Hz. For each online player, compute the current
        /// stability penalty from nearby resonance totems and cache
        /// it. The StabilityPenaltyPatch reads the cached value through
        /// GetDrainRateForPlayer.
        /// </summary>
        private void OnStabilityDrainTick(float dt)
        {
            if (sapi == null || resonanceTracker == null) return;

            var config = RenteVoModSystem.Config;
            // When resonance is disabled, all cached rates are cleared. The patch callback then
            // returns 0 for every player.
            if (!config.ResonanceEnabled)
            {
                if (resonanceDrainRates.Count > 0)
                    resonanceDrainRates.Clear();
                return;
            }

            // Drop per-tick totem cache so resonance reflects current world state
            resonanceTracker.ClearPerTickCache();

            var activePlayerUids = new HashSet<string>();

            foreach (IPlayer player in sapi.World.AllOnlinePlayers)
            {
                if (player.Entity == null) continue;

                string playerUid = player.PlayerUID;

                // Survival-bypass: skip players in Creative mode.
                // Their stability penalty is cleared immediately (not just
                // left stale) so a mid-session /gamemode swap takes effect
                // on the very next tick instead of waiting for the 1 s cache
                // turnover.
                if (config.ResonanceCreativeBypass && player.WorldData.CurrentGameMode == EnumGameMode.Creative)
                {
                    resonanceDrainRates.Remove(playerUid);
                    continue;
                }

                activePlayerUids.Add(playerUid);
                var playerPos = player.Entity.Pos.XYZ;
                float drainRate = resonanceTracker.GetStabilityPenalty(
                    playerUid, playerPos, config);

                if (drainRate > 0f)
                {
                    resonanceDrainRates[playerUid] = drainRate;
                    Diag_StabilityDrainTicks++;

                    if (config.VerboseLogging && sapi?.Logger != null)
                    {
                        switch (_stabilityDrainTraceBudget.Next())
                        {
                            case LogVerdict.Emit:
                                double stab = ((TreeAttribute)player.Entity.WatchedAttributes).GetDouble("temporalStability", 1.0);
                                ModLog.Debug(sapi.Logger,
                                    $"[RA:totem/stabdrain] player={player.PlayerName} " +
                                    $"drainRate={drainRate:F4}/sec " +
                                    $"currentStability={stab:F3}");
                                break;
                            case LogVerdict.Announce:
                                ModLog.Debug(sapi.Logger,
                                    $"[RA:totem/stabdrain] budget of {_stabilityDrainTraceBudget.Budget} lines " +
                                    $"spent; the drain is continuous while resonance > 1, so " +
                                    $"further ticks are counted only in Diag_StabilityDrainTicks. " +
                                    $"Live rate is readable with /ra totem resonance.");
                                break;
                        }
                    }
                }
                else
                {
                    resonanceDrainRates.Remove(playerUid);
                }
            }

            // Prune players who are no longer online
            if (resonanceDrainRates.Count > activePlayerUids.Count)
            {
                var stale = new List<string>();
                foreach (var uid in resonanceDrainRates.Keys)
                {
                    if (!activePlayerUids.Contains(uid))
                        stale.Add(uid);
                }
                foreach (var uid in stale)
                    resonanceDrainRates.Remove(uid);
            }
        }

        // ════════════════════════════════════════════════════════
        //  Tier Drain Scaling
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// Returns the charge drain multiplier for a given totem tier.
        /// Higher tiers provide better efficiency (lower per-action cost).
        /// </summary>
        private static float GetTierDrainMultiplier(string tier, RitualConfig config)
        {
            if (string.Equals(tier, "master", StringComparison.OrdinalIgnoreCase))
                return 0f; // Masters never drain

            // Any tier string that is not recognised, including null, falls through to index 0 and
            // is charged the full novice rate.
            int tierIndex = string.Equals(tier, "skilled", StringComparison.OrdinalIgnoreCase) ? 2 :
                           string.Equals(tier, "practiced", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

            float reduction = tierIndex * config.TotemDrainTierReductionPerTier;
            // The multiplier never drops below 0.1, so any tier other than master still drains.
            // With a reduction of 0.25 per tier, novice gives 1.0, practiced 0.75 and skilled 0.5.
            // With a reduction of 0.6, skilled would compute to -0.2 and is clamped to 0.1.
            return Math.Max(0.1f, 1.0f - reduction);
        }

        // ════════════════════════════════════════════════════════
        //  Depletion Owner Warning
        // ════════════════════════════════════════════════════════

        private void NotifyOwnerOfDepletion(DeployedTotem totem)
        {
            if (string.IsNullOrEmpty(totem.OwnerPlayerUid)) return;

            // Offline owners get no message, and no message is queued for them.
            var owner = sapi?.World.PlayerByUid(totem.OwnerPlayerUid) as IServerPlayer;
            if (owner == null) return;

            // The first letter is capitalised without checking the string's length, so an empty
            // TotemTypeId would throw here.
            string totemName = char.ToUpperInvariant(totem.TotemTypeId[0]) +
                               totem.TotemTypeId.Substring(1);

            owner.SendMessage(
                GlobalConstants.GeneralChatGroup,
                $"Your {totemName} totem has been depleted. Its aura effects have ended. Recharge it to restore them.",
                EnumChatType.Notification);
        }

        // ════════════════════════════════════════════════════════
        //  Resonance Sync Tick (Per-Player, 3 Seconds)
        // ════════════════════════════════════════════════════════

        internal void RegisterResonanceSyncTick()
        {
            if (sapi == null) return;
            _resonanceSyncListenerId = sapi.Event.RegisterGameTickListener(OnResonanceSyncTick, RESONANCE_SYNC_INTERVAL_MS);
        }

        /// <summary>
        /// Invalidates the resonance hash for a player, forcing a re-send
        /// on the next sync tick. Called when a totem is deployed or removed.
        /// </summary>
        internal void InvalidateResonanceHash(string playerUid)
        {
            if (!string.IsNullOrEmpty(playerUid))
                _lastResonanceHash.Remove(playerUid);
        }

        /// <summary>
        /// Runs every RESONANCE_SYNC_INTERVAL_MS. For each online player,
        /// computes resonance state and sends a consolidated packet to
        /// their client when it differs from the last one sent.
        /// </summary>
        private void OnResonanceSyncTick(float dt)
        {
            if (sapi == null || resonanceTracker == null) return;

            var config = RenteVoModSystem.Config;

            // Get network reference
            var network = RenteVoModSystem.RitualNet;
            if (network == null) return;

            // Drop per-tick totem cache so resonance reflects current world state
            resonanceTracker.ClearPerTickCache();

            foreach (IPlayer player in sapi.World.AllOnlinePlayers)
            {
                if (player.Entity == null) continue;
                var serverPlayer = player as IServerPlayer;
                if (serverPlayer == null) continue;

                string playerUid = player.PlayerUID;
                var playerPos = player.Entity.Pos.XYZ;

                // Build the sync packet on every tick so fingerprint changes
                // are always detected, but only send when fingerprint differs.
                ResonanceSyncPacket packet = BuildResonancePacket(playerUid, playerPos, serverPlayer, config);

                int hash = ComputeResonanceHash(packet);
                bool verboseResonance = RenteVoModSystem.Config.VerboseLogging;
                // A player with no stored hash always gets a packet. InvalidateResonanceHash
                // relies on this to force a send after a deploy or removal.
                if (_lastResonanceHash.TryGetValue(playerUid, out int lastHash) && lastHash == hash)
                {
                    Diag_ResonanceSyncSuppressed++;
                    if (!verboseResonance) continue;
                    switch (_resonanceSuppressBudget.Next())
                    {
                        case LogVerdict.Emit:
                            ModLog.Debug(sapi.Logger, "[RA:totem/resonance] sync to " + player.PlayerName + " suppressed (fingerprint identical to last send)");
                            break;
                        case LogVerdict.Announce:
                            ModLog.Debug(sapi.Logger, "[RA:totem/resonance] suppression trace budget spent; " +
                                "this branch is the no-change steady state for every online player on a 3 s tick, " +
                                "so further suppressions are counted only in Diag_ResonanceSyncSuppressed.");
                            break;
                    }
                    continue;
                }
                // The hash is recorded before sending. A send that fails is therefore not retried
                // until the fingerprint changes.
                _lastResonanceHash[playerUid] = hash;

                network.SendResonanceStateTo(serverPlayer, packet);
                Diag_ResonanceSyncSent++;

                // Verbose diagnostics
                if (verboseResonance)
                {
                    switch (_resonanceSendBudget.Next())
                    {
                        case LogVerdict.Emit:
                            ModLog.Debug(sapi.Logger,
                                $"[RA:totem/resonance] sync sending to {player.PlayerName}: " +
                                $"resonance={packet.WeightedResonance:G3}, " +
                                $"drainMul={packet.DrainMultiplier:G3}x, " +
                                $"stabDrain={packet.StabilityDrainPerSecond:G3}/s");
                            break;
                        case LogVerdict.Announce:
                            ModLog.Debug(sapi.Logger,
                                $"[RA:totem/resonance] sync-send budget of {_resonanceSendBudget.Budget} lines spent; " +
                                $"further sends counted only in Diag_ResonanceSyncSent.");
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a ResonanceSyncPacket for a single player.
        /// </summary>
        private ResonanceSyncPacket BuildResonancePacket(
            string playerUid, Vec3d playerPos,
            IServerPlayer player, RitualConfig config)
        {
            // Compute resonance values via the tracker
            float weightedResonance = resonanceTracker.GetWeightedResonance(playerUid, playerPos, config);
            float drainRate = resonanceTracker.GetStabilityPenalty(playerUid, playerPos, config);
            float drainMultiplier = resonanceTracker.GetDrainMultiplier(playerUid, playerPos, config);

            // Get cached totem list for per-totem info
            var cachedTotems = resonanceTracker.GetCachedPlayerTotems(playerUid);
            int activeCount = cachedTotems.Count(t => t.Charge > 0f);
            bool allCount = cachedTotems.Count >= config.ResonanceAllCountThreshold;

            var packetTotems = new List<ResonanceTotemEntry>(cachedTotems.Count);
            foreach (var t in cachedTotems)
            {
                // The resonance range is the aura box scaled by ResonanceDistanceMultiplier, both
                // horizontally and vertically.
                float auraRadius = GetAuraRadius(t, config) * config.ResonanceDistanceMultiplier;
                float auraHalfHeight = config.TotemAuraHalfHeight * config.ResonanceDistanceMultiplier;
                double dy = playerPos.Y - (t.Pos.Y + 0.5);

                // Recompute distance in the sync tick (separate from tracker cache)
                double dx = playerPos.X - (t.Pos.X + 0.5);
                double dz = playerPos.Z - (t.Pos.Z + 0.5);
                double distSq = dx * dx + dz * dz;
                float distance = (float)Math.Sqrt(distSq + dy * dy);

                // Once the deployed count reaches ResonanceAllCountThreshold, every totem is
                // reported as in range no matter how far away it is.
                bool inRange = allCount || (Math.Abs(dy) <= auraHalfHeight && distSq <= (double)auraRadius * auraRadius);

                float weight = GetTierWeightFromConfig(t.Tier, config);

                packetTotems.Add(new ResonanceTotemEntry
                {
                    TotemTypeId = t.TotemTypeId,
                    Tier = t.Tier ?? "novice",
                    Weight = weight,
                    Distance = distance,
                    InResonanceRange = inRange,
                    ChargeFraction = t.MaxCharge > 0 ? t.Charge / t.MaxCharge : 0f
                });
            }

            // Determine highest totem mastery across all deployed types
            string highestMastery = DetermineHighestTotemMastery(player);

            // Compute predictive countdown — seconds until stability drops below 0.3.
            // If drain rate is 0, no threshold crossing is predicted.
            float secondsToThreshold = -1f;
            if (drainRate > 0f && player.Entity != null)
            {
                TreeAttribute attrs = (TreeAttribute)player.Entity.WatchedAttributes;
                double stab = attrs.GetDouble("temporalStability", 1.0);
                if (stab > 0.3)
                {
                    // Worked example: stability 0.9 with a drain rate of 0.002 per second gives
                    // (0.9 - 0.3) / 0.002 = 300 seconds. A value of -1 means no crossing is
                    // predicted, either because the rate is zero or because stability is already
                    // at or below 0.3.
                    secondsToThreshold = (float)((stab - 0.3) / drainRate);
                }
            }

            return new ResonanceSyncPacket
            {
                WeightedResonance = weightedResonance,
                StabilityDrainPerSecond = drainRate,
                DrainMultiplier = drainMultiplier,
                ActiveTotemCount = activeCount,
                TotalDeployedCount = cachedTotems.Count,
                Totems = packetTotems,
                HighestTotemMastery = highestMastery,
                SecondsToThreshold = secondsToThreshold
            };
        }

        /// <summary>
        /// Determines the highest mastery tier across ALL registered
        /// battle totem types for the given player.
        /// </summary>
        private string DetermineHighestTotemMastery(IServerPlayer player)
        {
            var tierOrder = TotemMasteryTracker.GetTierOrder();
            var tiers = tierOrder as string[] ?? tierOrder.ToArray();
            // The result starts at index 0 and only moves up. Tiers that IndexOf cannot find
            // return -1 and never win.
            int maxIndex = 0; // novice
            foreach (var handler in effectHandlers)
            {
                string tier = TotemMasteryTracker.GetMasteryTier(player, handler.Key);
                int tierIndex = Array.IndexOf(tiers, tier.ToLowerInvariant());
                if (tierIndex > maxIndex)
                    maxIndex = tierIndex;
            }
            // The tier is read back from tierOrder by the index found in the array copy. Both hold
            // the same order.
            return tierOrder[maxIndex];
        }

        /// <summary>
        /// Gets the tier resonance weight from config.
        /// </summary>
        private static float GetTierWeightFromConfig(string tier, RitualConfig config)
        {
            // A null or unknown tier gets the novice weight, which matches the fallback
            // GetTierDrainMultiplier uses.
            if (string.IsNullOrEmpty(tier)) return config.ResonanceWeightNovice;
            if (string.Equals(tier, "master", StringComparison.OrdinalIgnoreCase)) return config.ResonanceWeightMaster;
            if (string.Equals(tier, "skilled", StringComparison.OrdinalIgnoreCase)) return config.ResonanceWeightSkilled;
            if (string.Equals(tier, "practiced", StringComparison.OrdinalIgnoreCase)) return config.ResonanceWeightPracticed;
            return config.ResonanceWeightNovice;
        }

        /// <summary>
        /// Computes a fingerprint for a resonance packet to skip re-sends.
        /// Rounds floats to tolerate minor fluctuations between ticks.
        /// </summary>
        private static int ComputeResonanceHash(ResonanceSyncPacket packet)
        {
            // Each field is rounded before hashing. Drift smaller than 0.01 in resonance and
            // multiplier, or 0.0001 in stability drain, does not trigger a re-send. Per-totem
            // distances are not part of the hash, so moving around alone does not cause a sync.
            return HashCode.Combine(
                packet.ActiveTotemCount,
                packet.TotalDeployedCount,
                Math.Round(packet.WeightedResonance, 2),
                Math.Round(packet.StabilityDrainPerSecond, 4),
                Math.Round(packet.DrainMultiplier, 2),
                packet.HighestTotemMastery);
        }
    }
}
