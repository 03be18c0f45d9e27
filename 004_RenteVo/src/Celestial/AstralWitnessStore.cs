/*
 * Tracks, for each player and each constellation code, how often it was revealed and witnessed, on
 * which nights, and at which rung, and keeps that record across saves and in step with clients.
 * WitnessLedger holds the dictionaries and the counting rules. AstralWitnessStore normalizes
 * codes, feeds player UIDs and night ids into the ledger, and after each change that takes effect
 * pushes the player's states through RitualNetwork and raises AstralWitnessEvents. A witness only
 * counts once a reveal is recorded for the same night, so RegisterReveal has to come first. The
 * ledger is filled from the save blob on SaveGameLoaded and written back on GameWorldSave.
 */
using System;
using System.Collections.Generic;
using RenteVo.Systems;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Celestial
{
    public sealed class WitnessLedger
    {
        /// <summary>
        /// The outer key is the player UID, compared exactly. Each inner map is case-insensitive by
        /// code, although the store already passes lower-cased codes.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, ConstellationWitnessState>> _byPlayer =
            new Dictionary<string, Dictionary<string, ConstellationWitnessState>>(StringComparer.Ordinal);
        /// <summary>
        /// Per-night witness credit counters, keyed by the UID, a newline, then the code. They are
        /// not part of snapshots and LoadSnapshot clears them, so after a load the fallback in
        /// TryRegisterWitness applies.
        /// </summary>
        readonly Dictionary<string, (int nightId, int used)> _tonightCredits
            = new Dictionary<string, (int, int)>(StringComparer.Ordinal);

        public int PlayerCount => _byPlayer.Count;

        /// <summary>
        /// Creates and stores an empty inner map on first use. The query methods read _byPlayer
        /// directly, so a lookup never adds a player.
        /// </summary>
        Dictionary<string, ConstellationWitnessState> PlayerStates(string playerUid)
        {
            if (!_byPlayer.TryGetValue(playerUid, out var states))
            {
                states = new Dictionary<string, ConstellationWitnessState>(StringComparer.OrdinalIgnoreCase);
                _byPlayer[playerUid] = states;
            }
            return states;
        }

        ConstellationWitnessState GetOrCreateState(string playerUid, string code)
        {
            var states = PlayerStates(playerUid);
            if (!states.TryGetValue(code, out var state))
            {
                state = new ConstellationWitnessState { Code = code };
                states[code] = state;
            }
            return state;
        }

        /// <summary>
        /// Counts at most one reveal per night. A repeat with the same nightId returns false and
        /// leaves RevealCount unchanged, so RevealCount tallies nights with a reveal. The state is
        /// created on the first reveal.
        /// </summary>
        public bool RegisterReveal(string playerUid, string code, int nightId)
        {
            if (string.IsNullOrEmpty(playerUid) || string.IsNullOrEmpty(code)) return false;
            var state = GetOrCreateState(playerUid, code);
            if (state.LastRevealNightId == nightId) return false;
            state.LastRevealNightId = nightId;
            state.RevealCount++;
            return true;
        }

        /// <summary>
        /// Unlike RegisterReveal, this never creates a state. Without a reveal recorded for this
        /// exact night it refuses.
        /// </summary>
        public WitnessRegisterOutcome TryRegisterWitness(string playerUid, string code,
            int conditionsMask, int nightId, int creditsPerNight, out ConstellationWitnessState state)
        {
            state = null;
            if (string.IsNullOrEmpty(playerUid) || string.IsNullOrEmpty(code))
                return WitnessRegisterOutcome.NoRevealTonight;

            if (!_byPlayer.TryGetValue(playerUid, out var states)
                || !states.TryGetValue(code, out var s)
                || s.LastRevealNightId != nightId)
                return WitnessRegisterOutcome.NoRevealTonight;

            // A configured credit count below 1 still allows one witness per night.
            if (creditsPerNight < 1) creditsPerNight = 1;
            var key = playerUid + "\n" + code;
            int used = 0;
            // When the state already shows a witness tonight but no counter for tonight exists
            // (after a load or ApplyGrant), one credit is taken as spent. With 2 credits, the
            // first call sees 0 used and registers. The second sees 1 and registers without
            // raising DistinctNightCount. The third sees 2 and is refused.
            if (s.LastWitnessNightId == nightId)
            {
                used = 1;
                if (_tonightCredits.TryGetValue(key, out var c) && c.nightId == nightId)
                    used = c.used;
            }
            if (used >= creditsPerNight) return WitnessRegisterOutcome.CreditExhausted;

            s.WitnessCount++;
            // Only the first witness of a night raises the distinct-night count. Conditions
            // accumulate by bitwise OR and are not cleared here.
            if (s.LastWitnessNightId != nightId) s.DistinctNightCount++;
            s.LastWitnessNightId = nightId;
            s.ConditionsMaskValue |= conditionsMask;
            _tonightCredits[key] = (nightId, used + 1);
            state = s;
            return WitnessRegisterOutcome.Registered;
        }

        /// <summary>
        /// The state is created even when the rung does not change. The method returns true only
        /// when the stored rung actually changes, and oldRung reports the value before the call.
        /// </summary>
        public bool TrySetRung(string playerUid, string code, WitnessRung rung,
            out WitnessRung oldRung, out ConstellationWitnessState state)
        {
            oldRung = WitnessRung.None;
            state = null;
            if (string.IsNullOrEmpty(playerUid) || string.IsNullOrEmpty(code)) return false;
            var s = GetOrCreateState(playerUid, code);
            state = s;
            oldRung = s.Rung;
            if (s.RungValue == (int)rung) return false;
            s.Rung = rung;
            return true;
        }

        /// <summary>
        /// Overwrites the counts (negatives become 0) and raises RevealCount to at least max(1,
        /// nights). It also marks the state as revealed and witnessed on nightId, so a later
        /// TryRegisterWitness on the same night treats one credit as spent.
        /// </summary>
        public ConstellationWitnessState ApplyGrant(string playerUid, string code,
            int witnesses, int nights, int conditionsMask, int nightId)
        {
            var s = GetOrCreateState(playerUid, code);
            s.WitnessCount = Math.Max(0, witnesses);
            s.DistinctNightCount = Math.Max(0, nights);
            s.RevealCount = Math.Max(s.RevealCount, Math.Max(1, nights));
            s.LastRevealNightId = nightId;
            s.LastWitnessNightId = nightId;
            s.ConditionsMaskValue |= conditionsMask;
            return s;
        }

        public bool ResetPlayer(string playerUid)
        {
            if (string.IsNullOrEmpty(playerUid)) return false;
            return _byPlayer.Remove(playerUid);
        }

        /// <summary>
        /// Returns how many of the given codes were present. Empty codes are skipped, and a player
        /// left with no states is dropped from the outer map.
        /// </summary>
        public int RemoveStates(string playerUid, IReadOnlyCollection<string> codes)
        {
            if (string.IsNullOrEmpty(playerUid) || codes == null || codes.Count == 0) return 0;
            if (!_byPlayer.TryGetValue(playerUid, out var states)) return 0;
            int removed = 0;
            foreach (var code in codes)
            {
                if (string.IsNullOrEmpty(code)) continue;
                if (states.Remove(code)) removed++;
            }
            if (states.Count == 0) _byPlayer.Remove(playerUid);
            return removed;
        }

        public ConstellationWitnessState GetState(string playerUid, string code)
        {
            if (string.IsNullOrEmpty(playerUid) || string.IsNullOrEmpty(code)) return null;
            if (_byPlayer.TryGetValue(playerUid, out var states)
                && states.TryGetValue(code, out var s))
                return s;
            return null;
        }

        /// <summary>
        /// Returns the inner map's live value collection rather than a copy, so it reflects later
        /// changes. SyncPlayer copies it before sending.
        /// </summary>
        public IReadOnlyCollection<ConstellationWitnessState> GetAllStates(string playerUid)
        {
            if (!string.IsNullOrEmpty(playerUid)
                && _byPlayer.TryGetValue(playerUid, out var states))
                return states.Values;
            return Array.Empty<ConstellationWitnessState>();
        }

        public IReadOnlyCollection<string> GetRevealedTonight(string playerUid, int nightId)
        {
            if (string.IsNullOrEmpty(playerUid)
                || !_byPlayer.TryGetValue(playerUid, out var states)
                || states.Count == 0)
                return Array.Empty<string>();

            // The list is allocated only on the first match, so a night with no reveals returns
            // the shared empty array.
            List<string> list = null;
            foreach (var s in states.Values)
            {
                if (s.LastRevealNightId != nightId) continue;
                if (list == null) list = new List<string>(states.Count);
                list.Add(s.Code);
            }
            return (IReadOnlyCollection<string>)list ?? Array.Empty<string>();
        }

        /// <summary>
        /// The lists are new, but they hold the same state objects the ledger keeps mutating, so
        /// later ledger changes show through a snapshot that is still held.
        /// </summary>
        public WitnessLedgerSnapshot ToSnapshot()
        {
            var players = new List<PlayerWitnessSnapshot>(_byPlayer.Count);
            foreach (var (playerUid, states) in _byPlayer)
            {
                players.Add(new PlayerWitnessSnapshot
                {
                    PlayerUid = playerUid,
                    States = new List<ConstellationWitnessState>(states.Values)
                });
            }
            return new WitnessLedgerSnapshot { Players = players };
        }

        /// <summary>
        /// Replaces everything, including tonight's credit counters, and a null snapshot just
        /// empties the ledger. The snapshot's state objects are adopted as they are, and null or
        /// code-less entries are skipped. A later duplicate code (compared case-insensitively)
        /// overwrites an earlier one for the same player.
        /// </summary>
        public void LoadSnapshot(WitnessLedgerSnapshot snapshot)
        {
            _byPlayer.Clear();
            _tonightCredits.Clear();
            if (snapshot?.Players == null) return;
            foreach (var p in snapshot.Players)
            {
                if (p == null || string.IsNullOrEmpty(p.PlayerUid) || p.States == null) continue;
                var dict = PlayerStates(p.PlayerUid);
                foreach (var s in p.States)
                {
                    if (s == null || string.IsNullOrEmpty(s.Code)) continue;
                    dict[s.Code] = s;
                }
            }
        }
    }

    public sealed class AstralWitnessStore : IAstralWitnessStore, IDisposable
    {
        /// <summary>
        /// Key of the save blob. SchemaVersion goes with it to SaveEnvelopeIO on both load and
        /// save.
        /// </summary>
        public const string SaveKey = "rentevo:astralwitness";
        public const int SchemaVersion = 1;

        readonly ICoreServerAPI _sapi;
        readonly RitualNetwork _net;
        readonly WitnessLedger _ledger = new WitnessLedger();
        bool _disposed;

        public WitnessLedger Ledger => _ledger;

        /// <summary>
        /// Subscribes to the load, save and join events at construction, so the ledger is only
        /// filled once SaveGameLoaded fires. Dispose detaches the same three handlers and does
        /// nothing when called again.
        /// </summary>
        public AstralWitnessStore(ICoreServerAPI sapi, RitualNetwork net)
        {
            _sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
            _net = net ?? throw new ArgumentNullException(nameof(net));
            _sapi.Event.SaveGameLoaded += OnSaveGameLoaded;
            _sapi.Event.GameWorldSave += OnGameWorldSave;
            _sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _sapi.Event.SaveGameLoaded -= OnSaveGameLoaded;
            _sapi.Event.GameWorldSave -= OnGameWorldSave;
            _sapi.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
        }

        public int CurrentNightId() => AstralNights.NightIdOf(_sapi.World.Calendar.TotalDays);

        /// <summary>
        /// The night comes from the caller rather than from CurrentNightId. Nothing is synced or
        /// logged when the reveal was already counted for that night.
        /// </summary>
        public void RegisterReveal(IServerPlayer player, string code, int nightId)
        {
            if (player == null || string.IsNullOrEmpty(code)) return;
            if (!_ledger.RegisterReveal(player.PlayerUID, NormalizeCode(code), nightId)) return;
            ModLog.Debug(_sapi.Logger,
                $"[astral] reveal counted: {player.PlayerName} <- {code} (night {nightId})");
            SyncPlayer(player);
        }

        /// <summary>
        /// Uses the current night, so that night's reveal must already be registered. Credits per
        /// night come from the config. Only a registered witness syncs the player and raises the
        /// event.
        /// </summary>
        public void RegisterWitness(IServerPlayer player, string code, WitnessConditions conditions)
        {
            if (player == null || string.IsNullOrEmpty(code)) return;
            int nightId = CurrentNightId();
            int credits = RenteVoModSystem.Config.AstralWitness.WitnessCreditsPerNight;
            var outcome = _ledger.TryRegisterWitness(
                player.PlayerUID, NormalizeCode(code), (int)conditions, nightId, credits, out var state);
            switch (outcome)
            {
                case WitnessRegisterOutcome.Registered:
                    ModLog.Debug(_sapi.Logger,
                        $"[astral] witness registered: {player.PlayerName} -> {code} " +
                        $"(count {state.WitnessCount}, nights {state.DistinctNightCount}, " +
                        $"conditions {(WitnessConditions)state.ConditionsMaskValue}, night {nightId})");
                    SyncPlayer(player);
                    AstralWitnessEvents.RaiseWitnessRegistered(player, state);
                    break;
                case WitnessRegisterOutcome.NoRevealTonight:
                    ModLog.Debug(_sapi.Logger,
                        $"[astral] witness refused (no reveal tonight): {player.PlayerName} -> {code} (night {nightId})");
                    break;
                case WitnessRegisterOutcome.CreditExhausted:
                    ModLog.Debug(_sapi.Logger,
                        $"[astral] witness refused (credit spent): {player.PlayerName} -> {code} (night {nightId})");
                    break;
            }
        }

        /// <summary>
        /// Lowering the rung, even to None, also raises RungAdvanced with the previous rung. An
        /// unchanged rung does nothing beyond creating the state.
        /// </summary>
        public void SetRung(IServerPlayer player, string code, WitnessRung rung)
        {
            if (player == null || string.IsNullOrEmpty(code)) return;
            if (!_ledger.TrySetRung(player.PlayerUID, NormalizeCode(code), rung,
                out var old, out var state) || state == null) return;
            ModLog.Debug(_sapi.Logger,
                $"[astral] rung set: {player.PlayerName} {code} {old} -> {rung}");
            SyncPlayer(player);
            AstralWitnessEvents.RaiseRungAdvanced(player, state, old);
        }

        public ConstellationWitnessState GetState(IServerPlayer player, string code)
        {
            if (player == null || string.IsNullOrEmpty(code)) return null;
            return _ledger.GetState(player.PlayerUID, NormalizeCode(code));
        }

        public IReadOnlyCollection<ConstellationWitnessState> GetAllStates(IServerPlayer player)
        {
            if (player == null) return Array.Empty<ConstellationWitnessState>();
            return _ledger.GetAllStates(player.PlayerUID);
        }

        public IReadOnlyCollection<string> GetRevealedTonight(IServerPlayer player)
        {
            if (player == null) return Array.Empty<string>();
            return _ledger.GetRevealedTonight(player.PlayerUID, CurrentNightId());
        }

        /// <summary>
        /// Records the state as witnessed on the current night and raises the same
        /// WitnessRegistered event as a real witness.
        /// </summary>
        public ConstellationWitnessState Grant(IServerPlayer player, string code,
            int witnesses, int nights, int conditionsMask)
        {
            var state = _ledger.ApplyGrant(player.PlayerUID, NormalizeCode(code),
                witnesses, nights, conditionsMask, CurrentNightId());
            ModLog.Debug(_sapi.Logger,
                $"[astral] grant: {player.PlayerName} {code} witnesses={witnesses} " +
                $"nights={nights} conditions={(WitnessConditions)conditionsMask}");
            SyncPlayer(player);
            AstralWitnessEvents.RaiseWitnessRegistered(player, state);
            return state;
        }

        /// <summary>
        /// Syncs even when nothing was removed; the packet then carries an empty list with
        /// FullSnapshot set.
        /// </summary>
        public bool Reset(IServerPlayer player)
        {
            bool had = _ledger.ResetPlayer(player.PlayerUID);
            SyncPlayer(player, fullSnapshot: true);
            return had;
        }

        public int ResetCodes(IServerPlayer player, IReadOnlyCollection<string> codes)
        {
            if (player == null || codes == null) return 0;

            // Rungs are demoted before removal. Once a state is gone, SetRung would create a fresh
            // one already at None and report no change, so listeners would get no RungAdvanced.
            // Each demotion syncs on its own before the final full sync.
            foreach (var code in codes)
            {
                if (string.IsNullOrEmpty(code)) continue;
                var state = _ledger.GetState(player.PlayerUID, NormalizeCode(code));
                if (state != null && state.RungValue != (int)WitnessRung.None)
                    SetRung(player, code, WitnessRung.None);
            }

            // Codes are normalized here to match the stored keys. The raw codes were enough above
            // because SetRung normalizes them itself.
            var normalized = new List<string>(codes.Count);
            foreach (var code in codes)
                if (!string.IsNullOrEmpty(code)) normalized.Add(NormalizeCode(code));

            int removed = _ledger.RemoveStates(player.PlayerUID, normalized);
            ModLog.Debug(_sapi.Logger,
                $"[astral] targeted witness reset: {player.PlayerName} -- " +
                $"{removed} state(s) removed ({string.Join(", ", normalized)}).");
            SyncPlayer(player, fullSnapshot: true);
            return removed;
        }

        /// <summary>
        /// Sends every state the player has, copied out of the live collection; callers that
        /// removed states set FullSnapshot. Send errors are logged and swallowed, so the ledger
        /// change that led here stays in place.
        /// </summary>
        void SyncPlayer(IServerPlayer player, bool fullSnapshot = false)
        {
            try
            {
                var states = new List<ConstellationWitnessState>(_ledger.GetAllStates(player.PlayerUID));
                var packet = new WitnessStateSyncPacket { States = states, FullSnapshot = fullSnapshot };
                _net.SendWitnessState(player, packet);
            }
            catch (Exception ex)
            {
                ModLog.Error(_sapi.Logger,
                    "[astral] witness sync to " + player.PlayerName + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// On join the client gets the player's whole set, flagged as full.
        /// </summary>
        void OnPlayerNowPlaying(IServerPlayer player)
        {
            if (player == null) return;
            SyncPlayer(player, fullSnapshot: true);
            if (RenteVoModSystem.Config.VerboseLogging)
                ModLog.Verbose(_sapi.Logger,
                    $"[astral] witness join sync -> {player.PlayerName}: " +
                    $"{_ledger.GetAllStates(player.PlayerUID).Count} state(s)");
        }

        /// <summary>
        /// On any load failure the ledger is still emptied, so it starts blank. A reason starting
        /// with "no save data" is logged verbosely as a fresh world, and any other reason raises a
        /// warning.
        /// </summary>
        void OnSaveGameLoaded()
        {
            if (SaveEnvelopeIO.TryLoad<WitnessLedgerSnapshot>(_sapi, SaveKey, SchemaVersion,
                out var snapshot, out var reason))
            {
                _ledger.LoadSnapshot(snapshot);
                ModLog.Info(_sapi.Logger,
                    $"[astral] witness ledger loaded: {_ledger.PlayerCount} player(s).");
            }
            else
            {
                _ledger.LoadSnapshot(null);
                if (reason.StartsWith("no save data", StringComparison.OrdinalIgnoreCase))
                    ModLog.Verbose(_sapi.Logger, "[astral] witness ledger: fresh (no blob).");
                else
                    ModLog.Warn(_sapi.Logger, "[astral] witness ledger reset: " + reason);
            }
        }

        /// <summary>
        /// Serializes the current snapshot under SaveKey. A failure is only logged, and the
        /// in-memory ledger is left as it is.
        /// </summary>
        void OnGameWorldSave()
        {
            if (SaveEnvelopeIO.TrySave(_sapi, SaveKey, _ledger.ToSnapshot(), SchemaVersion,
                out var bytes, out var reason))
                ModLog.Verbose(_sapi.Logger,
                    $"[astral] witness ledger saved ({bytes} bytes, {_ledger.PlayerCount} player(s)).");
            else
                ModLog.Error(_sapi.Logger, "[astral] witness ledger save failed: " + reason);
        }

        /// <summary>
        /// Trims and lower-cases with invariant rules, so " Foo " and "foo" address the same state.
        /// </summary>
        static string NormalizeCode(string code) => code.Trim().ToLowerInvariant();
    }
}
