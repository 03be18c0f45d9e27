using System;
using System.Collections.Generic;
using ProtoBuf;

namespace RenteVo.Celestial;

/// <summary>
/// One banked astral answer: which player, which pool, at what magnitude,
/// on which night, and two status flags. Per-night by construction —
/// <see cref="AnswerLedger.DropNotOfNight"/> deletes records of other nights.
/// </summary>
/// <remarks>
/// <see cref="CueSent"/> flips when the proximity cue is emitted for this entry;
/// <see cref="Delivered"/> flips when the answer is delivered — the once-per-night memory.
/// </remarks>
[ProtoContract]
public sealed class BankedAnswer
{
    /// <summary>Player uid this answer is for; never empty on a live entry.</summary>
    [ProtoMember(1)]
    public string PlayerUid { get; set; } = "";

    /// <summary>Pool this answer came from; never empty on a live entry.</summary>
    [ProtoMember(2)]
    public string Pool { get; set; } = "";

    /// <summary>
    /// The raw <see cref="TriggerMagnitude"/> value, persisted as an int.
    /// Use <see cref="Magnitude"/> in code.
    /// </summary>
    [ProtoMember(3)]
    public int MagnitudeValue { get; set; }

    /// <summary>
    /// The astronomical-night id (<see cref="AstralNights.NightIdOf"/>) this entry belongs to.
    /// </summary>
    [ProtoMember(4)]
    public int NightId { get; set; }

    /// <summary>
    /// True once the proximity cue has been emitted for this entry.
    /// </summary>
    [ProtoMember(5)]
    public bool CueSent { get; set; }

    /// <summary>
    /// True once the answer has been delivered to the player this night.
    /// </summary>
    [ProtoMember(6)]
    public bool Delivered { get; set; }

    /// <summary>
    /// Typed view of <see cref="MagnitudeValue"/>. Assigning this also writes
    /// <see cref="MagnitudeValue"/>, so the two stay coherent on the live object.
    /// </summary>
    public TriggerMagnitude Magnitude
    {
        get => (TriggerMagnitude)MagnitudeValue;
        set => MagnitudeValue = (int)value;
    }
}

/// <summary>
/// The <see cref="AnswerLedger"/>'s persistence shape: a flat bag of entries.
/// </summary>
[ProtoContract]
public sealed class AnswerLedgerSnapshot
{
    /// <summary>Every banked entry, in no particular order.</summary>
    [ProtoMember(1)]
    public List<BankedAnswer> Answers { get; set; }
}

/// <summary>
/// Per-player, per-night banked astral answers. A second hook may upgrade an
/// already-banked entry to Major.
/// </summary>
/// <remarks>
/// <para>
/// <list type="bullet">
/// <item>Entries are stamped with the astronomical night id, so "per night" is by
///   construction.</item>
/// <item><see cref="MarkCueSent"/> / <see cref="TryMarkDelivered"/> are the status writes.</item>
/// <item><see cref="AllPending"/> / <see cref="PendingPools"/> return undelivered entries of a
///   night; <see cref="DeliveredPools"/> the delivered ones.</item>
/// <item><see cref="RemovePool"/> / <see cref="RemovePlayer"/> evict entries;
///   <see cref="DropNotOfNight"/> sweeps everything not of the current night.</item>
/// </list>
/// </para>
/// <para>
/// Not thread-safe: call on the server main thread.
/// </para>
/// </remarks>
public sealed class AnswerLedger
{
    /// <summary>
    /// Player uid → (pool code → banked answer).
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<
        string, System.Collections.Generic.Dictionary<string, BankedAnswer>> _byPlayer =
        new(StringComparer.Ordinal);

    // ── Banking ────────────────────────────────────────────────────────────

    /// <summary>
    /// The player's pool map, created on first use.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, BankedAnswer> PlayerAnswers(string playerUid)
    {
        if (!_byPlayer.TryGetValue(playerUid, out var forPlayer))
        {
            // Player uids compare ordinally, but pool codes ignore case. Two pool codes that
            // differ only in case share one entry.
            forPlayer = new System.Collections.Generic.Dictionary<string, BankedAnswer>(
                StringComparer.OrdinalIgnoreCase);
            _byPlayer[playerUid] = forPlayer;
        }
        return forPlayer;
    }

    /// <summary>
    /// Records a consumed hook for the night's ledger entry. Semantics:
    /// <list type="bullet">
    /// <item>No entry for this (player, pool, night) → creates one: <see cref="BankOutcome.BankedNew"/>.</item>
    /// <item>An entry already delivered this night → <see cref="BankOutcome.AlreadyDeliveredTonight"/>.</item>
    /// <item>A Major hook against an existing Minor entry → <see cref="BankOutcome.UpgradedToMajor"/>
    ///   (the magnitude is only ever raised).</item>
    /// <item>Any other existing entry this night → <see cref="BankOutcome.AlreadyBankedTonight"/>.</item>
    /// </list>
    /// An empty player or pool banks nothing and reports <see cref="BankOutcome.AlreadyBankedTonight"/>.
    /// </summary>
    public BankOutcome TryBank(string playerUid, string pool, TriggerMagnitude magnitude,
        int nightId, out BankedAnswer answer)
    {
        // A hook without a definite player and pool has nothing to bank.
        if (string.IsNullOrEmpty(playerUid) || string.IsNullOrEmpty(pool))
        {
            // The answer returned here is detached and never stored; only its NightId is set.
            answer = new BankedAnswer { NightId = nightId };
            return BankOutcome.AlreadyBankedTonight;
        }

        var forPlayer = PlayerAnswers(playerUid);

        // An entry stamped with another night fails this test and is overwritten below by a fresh
        // one.
        if (forPlayer.TryGetValue(pool, out BankedAnswer existing) && existing.NightId == nightId)
        {
            answer = existing;
            if (existing.Delivered)
                return BankOutcome.AlreadyDeliveredTonight;
            if (magnitude == TriggerMagnitude.Major && existing.Magnitude == TriggerMagnitude.Minor)
            {
                // The magnitude only ever goes up here. A Minor hook never lowers a Major entry.
                existing.Magnitude = TriggerMagnitude.Major;
                return BankOutcome.UpgradedToMajor;
            }
            return BankOutcome.AlreadyBankedTonight;
        }

        answer = new BankedAnswer
        {
            PlayerUid = playerUid,
            Pool = pool,
            Magnitude = magnitude,
            NightId = nightId,
            CueSent = false,
            Delivered = false
        };
        forPlayer[pool] = answer;
        return BankOutcome.BankedNew;
    }

    /// <summary>
    /// Marks the entry's proximity cue as sent.
    /// No-op if no entry exists for this (player, pool).
    /// </summary>
    public void MarkCueSent(string playerUid, string pool)
    {
        // No night check is made here, so an entry stamped with another night can still be marked.
        if (TryGetEntry(playerUid, pool, out BankedAnswer answer))
            answer.CueSent = true;
    }

    /// <summary>
    /// Marks the entry delivered, enforcing the night check BEFORE the write: an entry
    /// whose <see cref="BankedAnswer.NightId"/> differs from <paramref name="nightId"/>,
    /// an absent entry, or an already-delivered entry is left untouched and returns
    /// <c>false</c>. Returns <c>true</c> only on a real, correctly-nighted pending entry.
    /// </summary>
    public bool TryMarkDelivered(string playerUid, string pool, int nightId)
    {
        if (!TryGetEntry(playerUid, pool, out BankedAnswer answer))
            return false;
        // A delivered entry is never marked twice. A true result therefore happens at most once
        // per entry per night.
        if (answer.NightId != nightId || answer.Delivered)
            return false;
        answer.Delivered = true;
        return true;
    }

    /// <summary>
    /// Removes every entry whose <see cref="BankedAnswer.NightId"/> differs from
    /// <paramref name="currentNightId"/>, and drops players left without entries.
    /// Returns the affected player uids.
    /// </summary>
    public System.Collections.Generic.List<string> DropNotOfNight(int currentNightId)
    {
        var affected = new System.Collections.Generic.List<string>();
        // Emptied players are removed after the loop, because _byPlayer cannot be changed while it
        // is enumerated.
        System.Collections.Generic.List<string> emptied = null;

        foreach (var (playerUid, forPlayer) in _byPlayer)
        {
            System.Collections.Generic.List<string> stale = null;
            foreach (var (pool, answer) in forPlayer)
            {
                if (answer.NightId != currentNightId)
                    (stale ??= new System.Collections.Generic.List<string>()).Add(pool);
            }
            if (stale == null)
                continue;

            foreach (string pool in stale)
                forPlayer.Remove(pool);
            affected.Add(playerUid);

            if (forPlayer.Count == 0)
                (emptied ??= new System.Collections.Generic.List<string>()).Add(playerUid);
        }

        if (emptied != null)
            foreach (string playerUid in emptied)
                _byPlayer.Remove(playerUid);

        return affected;
    }

    /// <summary>
    /// Removes the named (player, pool) entry, dropping the player when no entries remain.
    /// Returns the number of entries dropped.
    /// </summary>
    public int RemovePool(string playerUid, string pool)
    {
        // An empty player or pool has nothing to drop (mirrors TryBank's guard).
        if (string.IsNullOrEmpty(playerUid) || string.IsNullOrEmpty(pool))
            return 0;

        if (!_byPlayer.TryGetValue(playerUid, out var forPlayer))
            return 0;
        // At most one entry exists per (player, pool), so the result is only ever 0 or 1.
        if (!forPlayer.Remove(pool))
            return 0;

        if (forPlayer.Count == 0)
            _byPlayer.Remove(playerUid);
        return 1;
    }

    /// <summary>
    /// Drops the player's whole ledger. Returns the entry count dropped.
    /// </summary>
    public int RemovePlayer(string playerUid)
    {
        // An empty player uid has nothing to drop.
        if (string.IsNullOrEmpty(playerUid))
            return 0;
        if (!_byPlayer.TryGetValue(playerUid, out var forPlayer))
            return 0;
        int count = forPlayer.Count;
        _byPlayer.Remove(playerUid);
        return count;
    }

    /// <summary>
    /// Looks up the <b>live</b> entry for (player, pool) — whatever night it is stamped with,
    /// delivered or not.
    /// </summary>
    public bool TryGetEntry(string playerUid, string pool, out BankedAnswer answer)
    {
        answer = null;
        if (string.IsNullOrEmpty(playerUid) || string.IsNullOrEmpty(pool))
            return false;
        return _byPlayer.TryGetValue(playerUid, out var forPlayer) && forPlayer.TryGetValue(pool, out answer);
    }

    /// <summary>
    /// Every undelivered entry stamped with <paramref name="nightId"/>, across all players.
    /// </summary>
    public List<BankedAnswer> AllPending(int nightId)
    {
        var pending = new List<BankedAnswer>();
        foreach (var forPlayer in _byPlayer.Values)
        {
            foreach (BankedAnswer answer in forPlayer.Values)
            {
                if (answer.Delivered || answer.NightId != nightId)
                    continue;
                pending.Add(answer);
            }
        }
        return pending;
    }

    /// <summary>
    /// Undelivered pool codes for <paramref name="playerUid"/> stamped with
    /// <paramref name="nightId"/>. Empty for an unknown player.
    /// </summary>
    public System.Collections.Generic.List<string> PendingPools(string playerUid, int nightId)
        => PoolsWhere(playerUid, nightId, delivered: false);

    /// <summary>
    /// Delivered pool codes for <paramref name="playerUid"/> stamped with
    /// <paramref name="nightId"/>. Empty for an unknown player.
    /// </summary>
    public System.Collections.Generic.List<string> DeliveredPools(string playerUid, int nightId)
        => PoolsWhere(playerUid, nightId, delivered: true);

    /// <summary>
    /// Pool codes for a player with the given delivered-state, stamped with
    /// <paramref name="nightId"/> — the single read behind both
    /// <see cref="PendingPools"/> and <see cref="DeliveredPools"/>.
    /// </summary>
    private System.Collections.Generic.List<string> PoolsWhere(
        string playerUid, int nightId, bool delivered)
    {
        var codes = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrEmpty(playerUid) && _byPlayer.TryGetValue(playerUid, out var forPlayer))
        {
            foreach (BankedAnswer answer in forPlayer.Values)
            {
                if (answer.Delivered == delivered && answer.NightId == nightId)
                    codes.Add(answer.Pool);
            }
        }
        return codes;
    }

    /// <summary>Snapshot copy of one player's raw bank records (empty for an unknown player).</summary>
    public List<BankedAnswer> EntriesFor(string playerUid)
    {
        if (string.IsNullOrEmpty(playerUid)
            || !_byPlayer.TryGetValue(playerUid, out var forPlayer))
        {
            return new List<BankedAnswer>();
        }
        return new List<BankedAnswer>(forPlayer.Values);
    }

    /// <summary>Total entry count, delivered and night-stale included — a diagnostic.</summary>
    public int TotalCount
    {
        get
        {
            int total = 0;
            foreach (var forPlayer in _byPlayer.Values)
                total += forPlayer.Count;
            return total;
        }
    }

    /// <summary>
    /// Undelivered entry count across every player and night, night-stale leftovers included.
    /// </summary>
    public int PendingCount
    {
        get
        {
            int pending = 0;
            foreach (var forPlayer in _byPlayer.Values)
            {
                foreach (BankedAnswer answer in forPlayer.Values)
                {
                    if (!answer.Delivered)
                        pending++;
                }
            }
            return pending;
        }
    }

    /// <summary>
    /// Captures the whole bag — every entry, delivered and night-stale included — for
    /// persistence. The snapshot is a fresh list of the live entry references.
    /// </summary>
    public AnswerLedgerSnapshot ToSnapshot()
    {
        // The snapshot holds the same live objects. Changes made before it is serialized show up
        // in the saved data.
        var answers = new List<BankedAnswer>(TotalCount);
        foreach (var forPlayer in _byPlayer.Values)
            answers.AddRange(forPlayer.Values);
        return new AnswerLedgerSnapshot { Answers = answers };
    }

    /// <summary>
    /// Replaces the whole bag from a snapshot, keeping only entries with a non-empty player
    /// and pool that are stamped with <paramref name="currentNightId"/>.
    /// </summary>
    public void LoadSnapshot(AnswerLedgerSnapshot snapshot, int currentNightId)
    {
        // The ledger is cleared first, so a null snapshot or a null list leaves it empty.
        _byPlayer.Clear();
        if (snapshot?.Answers == null)
            return;

        foreach (BankedAnswer answer in snapshot.Answers)
        {
            if (answer == null
                || string.IsNullOrEmpty(answer.PlayerUid)
                || string.IsNullOrEmpty(answer.Pool)
                || answer.NightId != currentNightId)
                continue;
            // When duplicate (player, pool) entries appear, the later one in the list wins.
            PlayerAnswers(answer.PlayerUid)[answer.Pool] = answer;
        }
    }
}
