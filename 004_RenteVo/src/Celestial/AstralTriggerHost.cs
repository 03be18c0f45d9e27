/*
 * Turns sky-related player events into banked nightly "answers" and delivers them when it is dark
 * enough. At construction it reads trigger definitions from constellation-triggers.json, hooks
 * only the signal sources those definitions need, and starts a periodic scheduler. Any signal
 * handler or scheduled gift roll calls TripTrigger, which banks an answer for the trigger's pool
 * in the shared AnswerLedger for the current night. It also tries immediate delivery and pushes
 * the player's pending and delivered pools to the client. Each scheduler tick first expires
 * entries from earlier nights, then rolls nightly gifts, then retries delivery of pending answers.
 * The ledger is saved with the world and reloaded with it under SaveKey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using RenteVo.Compat;
using RenteVo.Config;
using RenteVo.Systems;
using RenteVo.Systems.Probes;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
namespace RenteVo.Celestial;
public sealed partial class AstralTriggerHost : IDisposable
{
    public const string SignalItemCollected = "itemcollected";
    public const string SignalScrollReadEndangered = "scrollreadendangered";
    public const string SignalTranslocated = "translocated";
    public const string SignalDamageSurvived = "damagesurvived";
    public const string SignalNightlyChance = "nightlychance";
    public const string SaveKey = "rentevo:astraltriggers";
    public const int SchemaVersion = 1;
    private const int TraceDelayMs = 7000;
    private const int WorldBottomY = 0;
    public AstralTriggerHost(
        ICoreServerAPI sapi, RitualNetwork net, StabilityClueGate stabilityGate)
    {
        _sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
        _net = net ?? throw new ArgumentNullException(nameof(net));
        _stabilityGate = stabilityGate;
        LoadTriggerDefs();
        ArmListeners();
        _sapi.Event.SaveGameLoaded += OnSaveGameLoaded;
        _sapi.Event.GameWorldSave += OnGameWorldSave;
        _sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying;
        // The configured scheduler period is clamped, so 500 becomes 1000 ms and 200000 becomes
        // 120000 ms.
        int tickMs = Math.Clamp(
            RenteVoModSystem.Config.AstralTriggers.SchedulerTickMs, 1000, 120_000);
        _tickListenerId = _sapi.Event.RegisterGameTickListener(OnSchedulerTick, tickMs);
        // Gear pickups are now handled by itemcollected triggers, so the separate probe is
        // switched off to keep one pickup from being handled twice.
        AstralPocPickupProbe.Enabled = false;
        ModLog.Info(_sapi.Logger,
            "[RA Astral] PoC pickup probe disabled by AstralTriggerHost (gear pickups now route through the trigger framework).");
        int armed = 0;
        foreach (LoadedTrigger t in _triggers)
        {
            if (t.ListenerArmed)
                armed++;
        }
        ModLog.Info(_sapi.Logger,
            $"[RA Astral] Trigger host armed: {_triggers.Count} trigger(s) loaded " +
            $"({armed} with live listeners, {_droppedAtLoad} dropped at load), " +
            $"scheduler {tickMs} ms, enabled {RenteVoModSystem.Config.AstralTriggers.Enabled}.");
    }
    /// <summary>
    /// Running Dispose a second time does nothing. Each listener is unhooked only if its registered
    /// flag shows ArmListeners actually attached it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _sapi.Event.UnregisterGameTickListener(_tickListenerId);
        _sapi.Event.SaveGameLoaded -= OnSaveGameLoaded;
        _sapi.Event.GameWorldSave -= OnGameWorldSave;
        _sapi.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
        if (_scrollListenerRegistered)
            _net.OnScrollReadNotified -= OnScrollReadNotified;
        if (_translocListenerRegistered)
            TranslocatorTeleportPatch.OnPlayerTranslocated -= OnPlayerTranslocated;
        if (_damageListenerRegistered)
            DamageSurvivedPatch.OnPlayerDamageSurvived -= OnPlayerDamageSurvived;
    }
    private readonly ICoreServerAPI _sapi;
    private readonly RitualNetwork _net;
    private readonly StabilityClueGate _stabilityGate;
    private readonly AnswerLedger _ledger = new();
    private readonly List<LoadedTrigger> _triggers = new();
    private int _droppedAtLoad;
    private long _tickListenerId;
    /// <summary>
    /// int.MinValue matches no real night id, so the first scheduler tick always sweeps unless
    /// OnSaveGameLoaded has already set this to the loaded night.
    /// </summary>
    private int _lastSweptNightId = int.MinValue;
    /// <summary>
    /// Keys take the form player UID, newline, trigger code. A pair that is present has already had
    /// its nightly-chance roll this night.
    /// </summary>
    private readonly HashSet<string> _giftRollsEvaluated = new(StringComparer.Ordinal);
    private bool _itemListenerRegistered;
    private bool _scrollListenerRegistered;
    private bool _translocListenerRegistered;
    private bool _damageListenerRegistered;
    private bool _hasNightlyChanceDefs;
    private bool _disposed;
    public IReadOnlyList<LoadedTrigger> Triggers => _triggers;
    public int DroppedAtLoad => _droppedAtLoad;
    public AnswerLedger Ledger => _ledger;
    /// <summary>
    /// Codes are unique regardless of case after loading, so the first case-insensitive match is
    /// the only possible match.
    /// </summary>
    public LoadedTrigger? FindTrigger(string code)
    {
        foreach (LoadedTrigger t in _triggers)
        {
            if (string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase))
                return t;
        }
        return null;
    }
    public int CurrentNightId() =>
        AstralNights.NightIdOf(_sapi.World.Calendar.TotalDays);
    /// <summary>
    /// A player without an entity never counts as dark. Otherwise the daylight strength at the
    /// player's X/Z must be at or below the configured NightDaylightMax.
    /// </summary>
    public bool IsDarkEnoughFor(IServerPlayer player)
    {
        EntityPlayer? entity = player.Entity;
        if (entity == null)
            return false;
        float daylight = _sapi.World.Calendar.GetDayLightStrength(
            entity.Pos.X, entity.Pos.Z);
        return daylight <= (float)RenteVoModSystem.Config.AstralWitness.NightDaylightMax;
    }
    /// <summary>
    /// With no pool, the call clears all of the player's banked answers and every gift-roll key
    /// beginning with "uid\n". With a pool, it removes only that pool and the roll keys of
    /// nightly-chance triggers feeding it. Either way the client is re-synced and a summary string
    /// is returned.
    /// </summary>
    public string ResetAnswers(IServerPlayer player, string? pool = null)
    {
        string uid = player.PlayerUID;
        int removed;
        int rollsReset = 0;
        if (pool == null)
        {
            removed = _ledger.RemovePlayer(uid);
            // The newline separator stops one UID from prefix-matching another UID's keys.
            rollsReset = _giftRollsEvaluated.RemoveWhere(key => key.StartsWith(uid + "\n", StringComparison.Ordinal));
        }
        else
        {
            removed = _ledger.RemovePool(uid, pool);
            foreach (LoadedTrigger trigger in _triggers)
            {
                if (trigger.Signal == SignalNightlyChance &&
                    string.Equals(trigger.Pool, pool, StringComparison.OrdinalIgnoreCase) &&
                    _giftRollsEvaluated.Remove(uid + "\n" + trigger.Code))
                {
                    rollsReset++;
                }
            }
        }
        PushSync(player);
        ModLog.Debug(_sapi.Logger,
            $"[astral] answer reset for {player.PlayerName} " +
            $"({(pool == null ? "all pools" : "pool '" + pool + "'")}): {removed} banked answer(s) removed, {rollsReset} gift roll(s) re-armed.");
        // Re-armed rolls run again on the next scheduler tick with the same seed, night, UID and
        // code, which is why the message warns that the gift will repeat.
        string gifts = rollsReset > 0
            ? $"; {rollsReset} sky-gift roll(s) re-armed (a gift night will re-gift -- the roll is deterministic)"
            : "";
        return $"{removed} banked answer(s) removed{gifts}.";
    }
    /// <summary>
    /// Returns a human-readable detail string for the caller. A pool that was already banked or
    /// already delivered tonight returns early, without a chat cue and without a client sync.
    /// </summary>
    public string TripTrigger(LoadedTrigger trigger, IServerPlayer player, string source)
    {
        if (!RenteVoModSystem.Config.AstralTriggers.Enabled)
            return "Trigger layer disabled (AstralTriggers.Enabled = false).";
        int nightId = CurrentNightId();
        BankOutcome outcome = _ledger.TryBank(
            player.PlayerUID, trigger.Pool, trigger.Magnitude, nightId, out BankedAnswer? answer);
        switch (outcome)
        {
            case BankOutcome.AlreadyBankedTonight:
                ModLog.Debug(_sapi.Logger,
                    $"[astral] trigger '{trigger.Code}' re-trip by {player.PlayerName} " +
                    $"(night {nightId}): pool '{trigger.Pool}' already banked -- silent.");
                return $"Pool '{trigger.Pool}' already holds tonight's answer (silent no-op).";
            case BankOutcome.AlreadyDeliveredTonight:
                ModLog.Debug(_sapi.Logger,
                    $"[astral] trigger '{trigger.Code}' re-trip by {player.PlayerName} " +
                    $"(night {nightId}): pool '{trigger.Pool}' already delivered -- silent.");
                return $"Pool '{trigger.Pool}' was already answered tonight (silent no-op).";
        }
        string detail;
        // Any outcome other than BankedNew that reaches this point is reported as an upgrade of
        // the existing answer to Major.
        if (outcome == BankOutcome.BankedNew)
        {
            detail = $"Banked {trigger.Magnitude} answer for pool '{trigger.Pool}' (night {nightId})";
            // The chat cue is sent only when a pool is first banked and its answer has not yet
            // been cued. MarkCueSent then prevents repeats for that pool.
            if (!answer!.CueSent)
            {
                player.SendMessage(
                    GlobalConstants.GeneralChatGroup,
                    Lang.Get("rentevo:astral-sky-stirs"),
                    EnumChatType.Notification);
                _ledger.MarkCueSent(player.PlayerUID, trigger.Pool);
                detail += ", cue sent";
            }
        }
        else
        {
            detail = $"Upgraded pool '{trigger.Pool}' answer to Major (night {nightId})";
        }
        ModLog.Debug(_sapi.Logger,
            $"[astral] trigger '{trigger.Code}' tripped by {player.PlayerName} " +
            $"via {source}: {detail}.");
        // Immediate delivery needs both darkness and a successful deliverer. If either fails, the
        // answer stays pending, and OnSchedulerTick retries it on later ticks of the same night.
        if (IsDarkEnoughFor(player) && TryDeliverNow(player, answer!))
        {
            _ledger.TryMarkDelivered(player.PlayerUID, trigger.Pool, nightId);
            detail += "; delivered immediately (sky already answering)";
            ModLog.Debug(_sapi.Logger,
                $"[astral] immediate delivery: pool '{trigger.Pool}' -> {player.PlayerName}.");
        }
        PushSync(player);
        return detail + ".";
    }
    /// <summary>
    /// When no external deliverer is registered, the built-in fallback is used. An exception from
    /// the deliverer is logged and counted as not delivered, so the answer stays pending for retry.
    /// </summary>
    private bool TryDeliverNow(IServerPlayer player, BankedAnswer answer)
    {
        IAstralAnswerDeliverer? deliverer = RenteVoModSystem.AnswerDeliverer;
        if (deliverer == null)
            return FallbackDeliver(player, answer);
        try
        {
            return deliverer.Deliver(player, answer.Pool, answer.Magnitude);
        }
        catch (Exception e)
        {
            ModLog.Error(_sapi.Logger,
                $"[astral] AnswerDeliverer threw for pool '{answer.Pool}' " +
                $"-> {player.PlayerName}: {e.Message}");
            return false;
        }
    }
    /// <summary>
    /// Picks a constellation from the answer's pool as seen from the player's position. A null
    /// report means the pool is not loaded, and a null winner means nothing is currently eligible.
    /// Both return false and leave the answer pending.
    /// </summary>
    private bool FallbackDeliver(IServerPlayer player, BankedAnswer answer)
    {
        EntityPlayer? entity = player.Entity;
        if (entity == null)
            return false;
        EntityPos pos = entity.Pos;
        PickReport? report = CelestialPicker.PickFromPool(_sapi, pos.XYZ, answer.Pool);
        if (report == null)
        {
            ModLog.Warn(_sapi.Logger,
                "[astral] fallback delivery: pool '" + answer.Pool +
                "' not loaded (constellation-pools.json missing or invalid).");
            return false;
        }
        if (report.Winner == null)
        {
            ModLog.Debug(_sapi.Logger,
                $"[astral] fallback delivery waiting for pool '{answer.Pool}' " +
                $"-> {player.PlayerName}: no eligible candidate " +
                $"(daylight {report.Daylight:0.00}).");
            return false;
        }
        // The reveal plays with guide effects after TraceDelayMs (7000 ms), anchored at the
        // player's exact position.
        _net.SendConstellationReveal(player, new ConstellationRevealPacket
        {
            Code = report.Winner.Code,
            Animate = true,
            WithGuideFx = true,
            DelayMs = TraceDelayMs,
            OriginX = pos.X,
            OriginY = pos.Y,
            OriginZ = pos.Z,
        });
        ModLog.Debug(_sapi.Logger,
            $"[astral] fallback delivered '{report.Winner.Code}' (pool '{answer.Pool}') " +
            $"to {player.PlayerName} (altitude {report.Winner.AltitudeDeg:0.#} deg, " +
            $"window {report.Winner.WindowHours:0.#} gh).");
        return true;
    }
    /// <summary>
    /// The night-boundary sweep runs before the Enabled check, so stale entries still expire while
    /// the trigger layer is switched off.
    /// </summary>
    private void OnSchedulerTick(float dt)
    {
        if (_disposed)
            return;
        IServerWorldAccessor? world = _sapi.World;
        IGameCalendar? calendar = world?.Calendar;
        if (world == null || calendar == null)
            return;
        int nightId = AstralNights.NightIdOf(calendar.TotalDays);
        SweepNightBoundary(nightId);
        if (!RenteVoModSystem.Config.AstralTriggers.Enabled)
            return;
        EvaluateSkyGifts(world, nightId);
        // This skips the per-answer loop entirely when nothing is pending. Gift rolls have already
        // run above, so answers they banked are counted here.
        if (_ledger.PendingCount == 0)
            return;
        foreach (BankedAnswer answer in _ledger.AllPending(nightId))
        {
            // An answer is delivered only to a player who is online, fully playing, has an entity
            // and is in darkness. Skipped answers wait for a later tick.
            if (world.PlayerByUid(answer.PlayerUid) is not IServerPlayer player)
                continue;
            if (player.ConnectionState != EnumClientState.Playing ||
                player.Entity == null)
            {
                continue;
            }
            if (!IsDarkEnoughFor(player))
                continue;
            if (!TryDeliverNow(player, answer))
                continue;
            _ledger.TryMarkDelivered(answer.PlayerUid, answer.Pool, nightId);
            PushSync(player);
            ModLog.Debug(_sapi.Logger,
                $"[astral] scheduler delivered pool '{answer.Pool}' " +
                $"-> {player.PlayerName} (night {nightId}).");
        }
    }
    /// <summary>
    /// Rolls each nightly-chance trigger at most once per player per night. The roll key is
    /// recorded only after the player passes the playing and darkness checks. A player who stays in
    /// daylight is therefore not rolled yet, and gets rolled on the first tick they are dark.
    /// </summary>
    private void EvaluateSkyGifts(IWorldAccessor world, int nightId)
    {
        if (!_hasNightlyChanceDefs)
            return;
        foreach (IPlayer p in world.AllOnlinePlayers)
        {
            if (p is not IServerPlayer player)
                continue;
            if (player.ConnectionState != EnumClientState.Playing ||
                player.Entity == null)
            {
                continue;
            }
            if (!IsDarkEnoughFor(player))
                continue;
            foreach (LoadedTrigger trigger in _triggers)
            {
                if (trigger.Signal != SignalNightlyChance)
                    continue;
                string key = player.PlayerUID + "\n" + trigger.Code;
                // HashSet.Add returns false for a key already present, which stops the same pair
                // from being rolled again this night.
                if (!_giftRollsEvaluated.Add(key))
                    continue;
                // The roll receives the trigger's chance, the world seed, the night id, the player
                // UID and the trigger code.
                if (!SkyGiftRoll.Rolls(trigger.NightlyChance, world.Seed, nightId,
                        player.PlayerUID, trigger.Code))
                {
                    continue;
                }
                ModLog.Debug(_sapi.Logger,
                    $"[astral] sky gift rolled for {player.PlayerName}: " +
                    $"'{trigger.Code}' (night {nightId}).");
                TripTrigger(trigger, player, "signal:" + SignalNightlyChance);
            }
        }
    }
    /// <summary>
    /// Runs its body only when the night id changes. It then forgets tonight's gift rolls, drops
    /// ledger entries belonging to any other night, and re-syncs affected players who are still
    /// playing.
    /// </summary>
    private void SweepNightBoundary(int nightId)
    {
        if (nightId == _lastSweptNightId)
            return;
        _lastSweptNightId = nightId;
        _giftRollsEvaluated.Clear();
        List<string> swept = _ledger.DropNotOfNight(nightId);
        if (swept.Count == 0)
            return;
        ModLog.Debug(_sapi.Logger,
            $"[astral] night rolled to {nightId}: expired trigger entries for {swept.Count} player(s).");
        foreach (string uid in swept)
        {
            if (_sapi.World.PlayerByUid(uid) is IServerPlayer online &&
                online.ConnectionState == EnumClientState.Playing)
            {
                PushSync(online);
            }
        }
    }
    /// <summary>
    /// Sends the pools for the current night only. Send failures are logged and swallowed so that
    /// callers such as TripTrigger and the scheduler keep running.
    /// </summary>
    private void PushSync(IServerPlayer player)
    {
        try
        {
            int nightId = CurrentNightId();
            _net.SendPendingAnswers(player, new AstralPendingSyncPacket
            {
                PendingPools = _ledger.PendingPools(player.PlayerUID, nightId),
                DeliveredPools = _ledger.DeliveredPools(player.PlayerUID, nightId),
                NightId = nightId,
            });
        }
        catch (Exception e)
        {
            ModLog.Error(_sapi.Logger,
                "[astral] pending sync to " + player.PlayerName + " failed: " + e.Message);
        }
    }
    private void OnPlayerNowPlaying(IServerPlayer? player)
    {
        if (player == null)
            return;
        PushSync(player);
    }
    /// <summary>
    /// The current night is marked as already swept before loading. This stops the next tick from
    /// clearing entries that LoadSnapshot has just restored for this night.
    /// </summary>
    private void OnSaveGameLoaded()
    {
        int nightId = CurrentNightId();
        _lastSweptNightId = nightId;
        if (SaveEnvelopeIO.TryLoad<AnswerLedgerSnapshot>(
            _sapi, SaveKey, SchemaVersion, out AnswerLedgerSnapshot? loaded, out string warn))
        {
            _ledger.LoadSnapshot(loaded, nightId);
            ModLog.Info(_sapi.Logger,
                $"[astral] trigger ledger loaded: {_ledger.TotalCount} live answer(s) " +
                $"for night {nightId}.");
            return;
        }
        // On any load failure the ledger starts empty. A warning starting with "no save data"
        // marks a world without a stored blob and is logged quietly instead of as a warning.
        _ledger.LoadSnapshot(null, nightId);
        if (warn.StartsWith("no save data", StringComparison.OrdinalIgnoreCase))
        {
            ModLog.Verbose(_sapi.Logger, "[astral] trigger ledger: fresh (no blob).");
        }
        else
        {
            ModLog.Warn(_sapi.Logger, "[astral] trigger ledger reset: " + warn);
        }
    }
    private void OnGameWorldSave()
    {
        // The ledger snapshot is written under SaveKey with SchemaVersion. A failure is logged but
        // not thrown, so the world save goes on.
        if (SaveEnvelopeIO.TrySave(_sapi, SaveKey, _ledger.ToSnapshot(), SchemaVersion,
            out int bytes, out string warning))
        {
            ModLog.Verbose(_sapi.Logger,
                $"[astral] trigger ledger saved ({bytes} bytes, {_ledger.TotalCount} answer(s)).");
        }
        else
        {
            ModLog.Error(_sapi.Logger, "[astral] trigger ledger save failed: " + warning);
        }
    }
    /// <summary>
    /// Each definition is trimmed, and its signal is lowercased. It is dropped, and DroppedAtLoad
    /// is incremented, if its code is blank, its code repeats an earlier one ignoring case, or its
    /// pool is unknown to ConstellationPools. A parse failure or a missing asset loads no triggers
    /// at all.
    /// </summary>
    private void LoadTriggerDefs()
    {
        IAsset? asset = _sapi.Assets.TryGet(
            new AssetLocation("rentevo", "config/constellation-triggers.json"), loadAsset: true);
        if (asset == null)
        {
            ModLog.Warn(_sapi.Logger,
                "[RA Astral] config/constellation-triggers.json not found -- no triggers loaded.");
            return;
        }
        ConstellationTriggersDoc? doc;
        try
        {
            doc = asset.ToObject<ConstellationTriggersDoc>();
        }
        catch (Exception e)
        {
            ModLog.Warn(_sapi.Logger,
                "[RA Astral] Failed to parse constellation-triggers.json: " + e.Message);
            return;
        }
        if (doc?.Triggers == null)
            return;
        HashSet<string> seenCodes = new(StringComparer.OrdinalIgnoreCase);
        foreach (TriggerDefJson? def in doc.Triggers)
        {
            if (def == null)
                continue;
            string code = def.Code?.Trim() ?? "";
            string pool = def.Pool?.Trim() ?? "";
            string signal = def.Signal?.Trim().ToLowerInvariant() ?? "";
            if (code.Length == 0)
            {
                _droppedAtLoad++;
                ModLog.Warn(_sapi.Logger, "[RA Astral] Trigger with blank code -- dropped.");
                continue;
            }
            if (!seenCodes.Add(code))
            {
                _droppedAtLoad++;
                ModLog.Warn(_sapi.Logger,
                    $"[RA Astral] Duplicate trigger code '{code}' -- dropped.");
                continue;
            }
            if (ConstellationPools.Get(pool) == null)
            {
                _droppedAtLoad++;
                ModLog.Warn(_sapi.Logger,
                    $"[RA Astral] Trigger '{code}' references unknown pool '{pool}' -- dropped.");
                continue;
            }
            LoadedTrigger trigger = new()
            {
                Code = code,
                Pool = pool,
                Signal = signal,
            };
            if (def.Params != null)
            {
                foreach (KeyValuePair<string, string> kv in def.Params)
                {
                    if (!string.IsNullOrEmpty(kv.Key))
                        trigger.Params[kv.Key] = kv.Value ?? "";
                }
            }
            // A missing magnitude counts as "minor", and matching ignores case, so "Major" becomes
            // Major. An unrecognised value such as "huge" logs a warning. A blank value leaves the
            // trigger's default magnitude without any warning.
            string mag = def.Magnitude?.Trim().ToLowerInvariant() ?? "minor";
            if (mag == "major")
            {
                trigger.Magnitude = TriggerMagnitude.Major;
            }
            else if (mag != "minor" && mag.Length > 0)
            {
                ModLog.Warn(_sapi.Logger,
                    $"[RA Astral] Trigger '{code}': unknown magnitude '{def.Magnitude}' " +
                    "-- defaulting to minor.");
            }
            if (signal == SignalItemCollected)
            {
                string itemCode = trigger.Params.TryGetValue("item", out string? ic) ? ic : "";
                if (string.IsNullOrEmpty(itemCode))
                {
                    _droppedAtLoad++;
                    ModLog.Warn(_sapi.Logger,
                        $"[RA Astral] Trigger '{code}': signal '{signal}' requires an " +
                        "'item' param -- dropped.");
                    // The code is released from seenCodes so that a later definition with the same
                    // code can still load.
                    seenCodes.Remove(code);
                    continue;
                }
                trigger.ItemTarget = new AssetLocation(itemCode);
            }
            else if (signal == SignalDamageSurvived)
            {
                // The cap is applied only if it parses with invariant culture and lies strictly
                // between 0 and 1. For example "0.25" applies, while "1" or "abc" silently leave
                // the default HealthFractionMax.
                if (trigger.Params.TryGetValue("healthfractionmax", out string? hfm) &&
                    float.TryParse(hfm, NumberStyles.Float, CultureInfo.InvariantCulture, out float cap) &&
                    cap > 0f && cap < 1f)
                {
                    trigger.HealthFractionMax = cap;
                }
            }
            else if (signal == SignalNightlyChance)
            {
                // The chance must parse and lie in (0, 1]. For example "0.05" and "1" load, while
                // "0", "1.5" or a missing param drop the trigger.
                if (!trigger.Params.TryGetValue("chance", out string? rawChance) ||
                    !float.TryParse(rawChance, NumberStyles.Float, CultureInfo.InvariantCulture, out float chance) ||
                    chance <= 0f || chance > 1f)
                {
                    _droppedAtLoad++;
                    ModLog.Warn(_sapi.Logger,
                        $"[RA Astral] Trigger '{code}': signal '{signal}' requires a " +
                        "'chance' param in (0, 1] -- dropped.");
                    seenCodes.Remove(code);
                    continue;
                }
                trigger.NightlyChance = chance;
            }
            _triggers.Add(trigger);
        }
    }
    /// <summary>
    /// Marks each trigger with whether a live source can trip it, and a note for diagnostics. Each
    /// external event source is then hooked once, however many triggers share it. Triggers with
    /// unknown signals stay unarmed and can only be tripped by command.
    /// </summary>
    private void ArmListeners()
    {
        bool wantItems = false;
        bool wantScroll = false;
        bool wantTranslocated = false;
        bool wantDamage = false;
        foreach (LoadedTrigger trigger in _triggers)
        {
            switch (trigger.Signal)
            {
                case SignalItemCollected:
                    wantItems = true;
                    trigger.ListenerArmed = true;
                    trigger.ListenerNote = "armed (event bus 'onitemcollected')";
                    break;
                case SignalScrollReadEndangered:
                    // Without a stability gate, scroll-read triggers stay unarmed and the scroll
                    // notification is never hooked.
                    if (_stabilityGate == null)
                    {
                        trigger.ListenerNote = "unavailable (no stability gate this session)";
                        break;
                    }
                    wantScroll = true;
                    trigger.ListenerArmed = true;
                    trigger.ListenerNote = "armed (scroll-read notifications + stability gate)";
                    break;
                case SignalTranslocated:
                    wantTranslocated = true;
                    trigger.ListenerArmed = true;
                    trigger.ListenerNote = "armed (translocator teleport patch)";
                    break;
                case SignalDamageSurvived:
                    wantDamage = true;
                    trigger.ListenerArmed = true;
                    trigger.ListenerNote =
                        "armed (damage-survived patch, health <= " +
                        trigger.HealthFractionMax.ToString("0.##", CultureInfo.InvariantCulture) +
                        " of max)";
                    break;
                case SignalNightlyChance:
                    // Nightly chance needs no external hook. This flag only lets EvaluateSkyGifts
                    // run.
                    _hasNightlyChanceDefs = true;
                    trigger.ListenerArmed = true;
                    trigger.ListenerNote =
                        "armed (scheduler roll, chance " +
                        trigger.NightlyChance.ToString("0.###", CultureInfo.InvariantCulture) +
                        " per player per night)";
                    break;
                default:
                    trigger.ListenerNote =
                        "unavailable (no '" + trigger.Signal + "' listener in this build; " +
                        "trip via /ra sky triggers trip)";
                    break;
            }
        }
        if (wantItems)
        {
            _sapi.Event.RegisterEventBusListener(
                OnEventBusEvent, 0.5, "onitemcollected");
            _itemListenerRegistered = true;
        }
        if (wantScroll)
        {
            _net.OnScrollReadNotified += OnScrollReadNotified;
            _scrollListenerRegistered = true;
        }
        if (wantTranslocated)
        {
            TranslocatorTeleportPatch.OnPlayerTranslocated += OnPlayerTranslocated;
            _translocListenerRegistered = true;
        }
        if (wantDamage)
        {
            DamageSurvivedPatch.OnPlayerDamageSurvived += OnPlayerDamageSurvived;
            _damageListenerRegistered = true;
        }
    }
    /// <summary>
    /// Reports which signal sources are hooked, for diagnostics. Nightly chance shows "on" whenever
    /// at least one such trigger loaded.
    /// </summary>
    public string DescribeListeners() =>
        $"itemcollected {(_itemListenerRegistered ? "on" : "off")}, " +
        $"{SignalScrollReadEndangered} {(_scrollListenerRegistered ? "on" : "off")}, " +
        $"{SignalTranslocated} {(_translocListenerRegistered ? "on" : "off")}, " +
        $"{SignalDamageSurvived} {(_damageListenerRegistered ? "on" : "off")}, " +
        $"{SignalNightlyChance} {(_hasNightlyChanceDefs ? "on (scheduler roll)" : "off")}";
    /// <summary>
    /// Trips every scroll-read trigger only when three conditions hold. The player must have a
    /// stability reading, either their own or ambient. Effective stability must be at or below the
    /// configured threshold plus the gate's relax bonus. The player must stand at or below
    /// WorldBottomY plus the bedrock offset. For example, a threshold of 0.3 with a bonus of 0.1
    /// accepts an effective 0.35, and an offset of 16 accepts Y ≤ 16.
    /// </summary>
    private void OnScrollReadNotified(IServerPlayer player, string clueId)
    {
        if (_disposed || _stabilityGate == null)
            return;
        if (!RenteVoModSystem.Config.AstralTriggers.Enabled)
            return;
        if (player?.Entity == null)
            return;
        RitualConfig cfg = RenteVoModSystem.Config;
        StabilityGateReading clue = _stabilityGate.GetReading(player);
        if (!clue.HasOwn && !clue.UseAmbient)
            return;
        float threshold = cfg.ReadEndangeredStabilityThreshold + _stabilityGate.ThresholdRelaxBonus;
        if (clue.Effective > threshold)
            return;
        double bedrockY = WorldBottomY + cfg.ReadEndangeredBedrockOffset;
        if (player.Entity.Pos.Y > bedrockY)
            return;
        foreach (LoadedTrigger trigger in _triggers)
        {
            if (trigger.Signal == SignalScrollReadEndangered)
                TripTrigger(trigger, player, "signal:" + SignalScrollReadEndangered);
        }
    }
    /// <summary>
    /// Every translocation trips all translocated triggers. Tripping them again the same night is a
    /// silent no-op in TripTrigger.
    /// </summary>
    private void OnPlayerTranslocated(IServerPlayer player, BlockPos pos)
    {
        if (_disposed || !RenteVoModSystem.Config.AstralTriggers.Enabled)
            return;
        if (player == null)
            return;
        foreach (LoadedTrigger trigger in _triggers)
        {
            if (trigger.Signal == SignalTranslocated)
                TripTrigger(trigger, player, "signal:" + SignalTranslocated);
        }
    }
    /// <summary>
    /// A zero or negative max health is rejected before dividing. The health fraction is then
    /// compared per trigger, so 3 of 20 HP (0.15) trips a trigger capped at 0.25 but not one capped
    /// at 0.1.
    /// </summary>
    private void OnPlayerDamageSurvived(
        IServerPlayer player, float damage, DamageSource? source,
        float healthAfter, float maxHealth)
    {
        if (_disposed || !RenteVoModSystem.Config.AstralTriggers.Enabled)
            return;
        if (player == null || maxHealth <= 0f)
            return;
        float fraction = healthAfter / maxHealth;
        foreach (LoadedTrigger trigger in _triggers)
        {
            if (trigger.Signal != SignalDamageSurvived)
                continue;
            if (fraction > trigger.HealthFractionMax)
                continue;
            TripTrigger(trigger, player, "signal:" + SignalDamageSurvived);
        }
    }
}
/// <summary>
/// constellation-triggers.json as read off disk.
/// </summary>
public sealed class ConstellationTriggersDoc
{
    [JsonProperty("triggers")]
    public List<TriggerDefJson>? Triggers { get; set; }
}
/// <summary>
/// One trigger def as read off disk; validated and resolved into a
/// <see cref="LoadedTrigger"/> at load time.
/// </summary>
public sealed class TriggerDefJson
{
    [JsonProperty("code")]
    public string? Code { get; set; }
    [JsonProperty("pool")]
    public string? Pool { get; set; }
    /// <summary>
    /// Read as "minor" when absent. Any value other than minor or major falls back to minor with a
    /// warning.
    /// </summary>
    [JsonProperty("magnitude")]
    public string? Magnitude { get; set; }
    /// <summary>
    /// Trimmed and lowercased at load, so signal names match regardless of case.
    /// </summary>
    [JsonProperty("signal")]
    public string? Signal { get; set; }
    /// <summary>
    /// Keys used at load are "item", "healthfractionmax" and "chance". Entries with empty keys are
    /// skipped, and null values are stored as empty strings.
    /// </summary>
    [JsonProperty("params")]
    public Dictionary<string, string>? Params { get; set; }
}
