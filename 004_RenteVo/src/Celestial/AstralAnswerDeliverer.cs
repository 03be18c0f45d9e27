using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using RenteVo.Config;
using RenteVo.Systems;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Celestial;

/// <summary>
/// The answer deliverer behind the <see cref="IAstralAnswerDeliverer"/> seam. Given a banked
/// magnitude hook and the named player, it picks a shape from the pool's sky and reveals it.
/// A <see cref="TriggerMagnitude.Major"/> hook cascades: after the drawn first shape, further
/// eligible shapes are revealed the same night, each on its own staggered beat.
/// <para>
/// Delivery is refused (and the entry keeps waiting) when the sky is too bright, nothing
/// eligible is up, or clouds block the view. Under heavy cloud a parting may be requested,
/// once per (player, pool) per night, when parting is enabled, the hook holds the parting
/// privilege and enough of the night has passed; the reveal follows on a later call once
/// the dissolve has run.
/// </para>
/// <para>
/// The pick is a seeded weighted draw by altitude (<see cref="WeightedPick"/>, seeded by
/// <see cref="ComputeDrawSeed"/>) when enabled, otherwise the picker's winner.
/// </para>
/// </summary>
public sealed class AstralAnswerDeliverer : IAstralAnswerDeliverer, IDisposable
{
    /// <summary>
    /// Milliseconds between successive reveals of a Major cascade.
    /// </summary>
    public const int CascadeStepMs = 900;

    private readonly ICoreServerAPI _sapi;
    private readonly RitualNetwork _network;
    private readonly SkyParting _parting;
    private bool _disposed;

    /// <summary>
    /// The parting requested tonight per (player, pool): one parting per answer per night,
    /// and the reveal waits out its dissolve. Latches from other nights are pruned.
    /// </summary>
    private readonly Dictionary<(string playerUid, string pool), PartingLatch> _partingLatches
        = new();

    /// <summary>
    /// Pools already warned about as unknown this session — one warning per pool.
    /// </summary>
    private readonly HashSet<string> _warnedUnknownPools = new(StringComparer.Ordinal);

    /// <param name="sapi">The server API — world/calendar reads, logging and the sky parting.</param>
    /// <param name="network">The reveal contract's sending half.</param>
    public AstralAnswerDeliverer(ICoreServerAPI sapi, RitualNetwork network)
    {
        _sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
        _network = network ?? throw new ArgumentNullException(nameof(network));
        _parting = new SkyParting(sapi, network);
        ModLog.Info(_sapi.Logger,
            "[RA Astral] Answer deliverer armed (weighted pick + major cascade + parting policy) "
            + "-- published on the AnswerDeliverer seam.");
    }

    /// <summary>
    /// Marks the deliverer disposed and clears the latches; later calls answer with a
    /// "deliverer disposed" verdict.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _partingLatches.Clear();
    }

    /// <inheritdoc/>
    public bool Deliver(IServerPlayer player, string poolCode, TriggerMagnitude magnitude)
    {
        bool delivered = DeliverDetailed(player, poolCode, magnitude, out string verdict);
        ModLog.Debug(_sapi.Logger,
            $"[RA Astral] Deliver({poolCode}, {magnitude}) for "
            + $"{player?.PlayerName ?? "<null>"}: {(delivered ? "DELIVERED" : "waiting")} -- {verdict}");
        return delivered;
    }

    /// <summary>
    /// Delivery in full: check the daylight gate, the eligible candidates and the cloud cover
    /// (requesting a parting where allowed), then send the reveals. Returns whether anything
    /// was delivered; <paramref name="verdict"/> carries the reasoning either way — a false
    /// result means nothing was sent and the entry waits.
    /// </summary>
    public bool DeliverDetailed(
        IServerPlayer player, string poolCode, TriggerMagnitude magnitude, out string verdict)
    {
        if (_disposed)
        {
            verdict = "deliverer disposed";
            return false;
        }
        if (player?.Entity == null)
        {
            verdict = "no player entity";
            return false;
        }
        if (string.IsNullOrEmpty(poolCode))
        {
            verdict = "empty pool code";
            return false;
        }

        AstralTriggersConfig cfg = RenteVoModSystem.Config.AstralTriggers;
        // The latches are night-scoped: the same code on a later night falls through to a
        // fresh request.
        int nightId = AstralNights.NightIdOf(_sapi.World.Calendar.TotalDays);
        // Pruning first keeps the latch map to tonight's entries, so a latch left from an earlier
        // night can never count as tonight's attempt.
        PruneStaleLatches(nightId);

        EntityPos pos = player.Entity.Pos;
        PickReport report = CelestialPicker.PickFromPool(_sapi, pos.XYZ, poolCode);
        if (report == null)
        {
            if (_warnedUnknownPools.Add(poolCode))
            {
                ModLog.Warn(_sapi.Logger,
                    $"[RA Astral] Deliver asked for unknown pool '{poolCode}' "
                    + "(constellation-pools.json missing it?). Warning once; the answer will "
                    + "keep waiting and expire at noon.");
            }
            verdict = $"unknown pool '{poolCode}'";
            return false;
        }

        // The daylight gate, checked before the candidate scan.
        if (!report.DaylightOk)
        {
            verdict = $"sky too bright (daylight {report.Daylight:0.00})";
            return false;
        }

        var eligible = report.Candidates.Where(c => c.Eligible).ToList();
        if (eligible.Count == 0)
        {
            verdict = "no eligible candidate (" + string.Join("; ",
                report.Candidates.Select(c => $"{c.Code}: {c.Reason}")) + ")";
            return false;
        }

        // ── Cloud cover and the sky parting. ────────────
        var partingKey = (player.PlayerUID, poolCode);
        // Only a latch stamped with tonight's night id counts. A latch from another night falls
        // through to a fresh parting request.
        bool priorAttempt = _partingLatches.TryGetValue(partingKey, out PartingLatch prior)
            && prior.NightId == nightId;

        // This local holds the blended cloud density at the player's position, and the threshold
        // below is compared against it.
        double daylight = _parting.BlendedCloudDensityAt(pos.XYZ);
        // The sky counts as blocked when the density is at or above the configured minimum. Below
        // it, delivery goes on to the reveal.
        if (daylight >= cfg.PartingCloudDensityMin)
        {
            // This answer already had its parting tonight: no second request.
            if (priorAttempt)
            {
                verdict =
                    $"clouds block (density {daylight:0.00}) and this "
                    + "answer already had its parting -- waiting for a natural window";
                return false;
            }

            if (!cfg.PartingEnabled)
            {
                verdict = $"clouds block (density {daylight:0.00}); parting disabled";
                return false;
            }

            if (!HasPartingPrivilege(magnitude, cfg.PartingAttunedPrivilege,
                    RenteVoModSystem.WitnessStore?.GetAllStates(player),
                    ConstellationPools.Get(poolCode)))
            {
                verdict =
                    $"clouds block (density {daylight:0.00}); minor answer "
                    + "holds no parting privilege -- waiting for a natural window";
                return false;
            }

            // The parting waits until enough of the night has passed.
            double nightSpent = SkyParting.NightFractionSpent(
                _parting.HoursSinceDusk(pos.XYZ), report.HoursUntilSunUp);
            if (nightSpent < cfg.PartingNightFractionMin)
            {
                verdict =
                    $"clouds block (density {daylight:0.00}); parting waits "
                    + $"for mid-night (night {nightSpent:0.00} spent, needs {cfg.PartingNightFractionMin:0.00}) -- storms often end on their own";
                return false;
            }

            bool parted = _parting.TryPart(player, cfg.PartingDissolveSeconds);

            // The latch is written whether or not TryPart succeeded. So a failed attempt also uses
            // up this (player, pool)'s one request for the night.
            _partingLatches[partingKey] = new PartingLatch
            {
                NightId = nightId,
                InitiatedMs = _sapi.World.ElapsedMilliseconds
            };
            verdict = parted
                ? $"the sky insists -- parting initiated (~{cfg.PartingDissolveSeconds}s "
                  + "dissolve); the reveal follows on a later tick"
                : "parting attempt failed (see once-per-session warning); waiting for a natural window";
            // This returns false even when the parting started: nothing was revealed yet. A later
            // call past the dissolve sends the reveal.
            return false;
        }

        // ━━━ The sky shows now (directly or via the parting's dissolve). ━━━
        if (priorAttempt)
        {
            long sinceMs = _sapi.World.ElapsedMilliseconds - prior.InitiatedMs;
            long dissolveMs = cfg.PartingDissolveSeconds * 1000L;
            if (sinceMs < dissolveMs)
            {
                verdict =
                    $"parting dissolve in progress ({sinceMs / 1000.0:0.0}s of "
                    + $"{cfg.PartingDissolveSeconds}s)";
                return false;
            }
        }
        return SendReveals(player, poolCode, magnitude, report, eligible, nightId, cfg, out verdict);
    }

    /// <summary>
    /// The reveal send. The drawn first shape carries the guide FX and the player's position
    /// as origin; a Major night then reveals further eligible shapes up to the cap, each on
    /// its own staggered beat (<see cref="SelectCascade"/>, <see cref="CascadeStepMs"/>).
    /// </summary>
    private bool SendReveals(IServerPlayer player, string poolCode, TriggerMagnitude magnitude,
        PickReport report, List<PickCandidate> eligible, int nightId, AstralTriggersConfig cfg,
        out string verdict)
    {
        // A seeded weighted draw by altitude, seeded per night and pool.
        PickCandidate first = cfg.WeightedPickEnabled
            ? WeightedPick(eligible, ComputeDrawSeed(_sapi.World.Seed, nightId, poolCode))
            : report.Winner;
        // The first shape is null when the weighted draw finds no positive altitude or the picker
        // has no winner. eligible is non-empty here, so index 0 exists.
        first ??= eligible[0]; // Nothing drawable: fall back to the first eligible shape.

        // A minor hook cascades not at all.
        bool major = magnitude == TriggerMagnitude.Major;
        // Math.Max keeps a cap of zero or below from dropping the drawn shape; the cascade always
        // holds at least the first.
        List<PickCandidate> chosen = major
            ? SelectCascade(eligible, first, Math.Max(1, cfg.MajorCascadeMax))
            : new List<PickCandidate> { first };

        EntityPos pos = player.Entity.Pos;
        for (int i = 0; i < chosen.Count; i++)
        {
            bool isFirst = i == 0;
            // Delays are staggered per beat. For example, i = 2 gives 7000 + 2 * 900 = 8800 ms.
            _network.SendConstellationReveal(player, new ConstellationRevealPacket
            {
                Code = chosen[i].Code,
                Animate = true,
                // Only the lead beat carries the guide FX.
                WithGuideFx = isFirst,
                DelayMs = 7000 + i * CascadeStepMs,
                OriginX = isFirst ? pos.X : 0,
                OriginY = isFirst ? pos.Y : 0,
                OriginZ = isFirst ? pos.Z : 0
            });
        }

        string shapes = string.Join(", ",
            chosen.Select(s => $"'{s.Code}' ({s.AltitudeDeg:0.#} deg)"));
        verdict = chosen.Count == 1
            ? $"revealed {shapes} "
              + $"({(cfg.WeightedPickEnabled ? "weighted draw" : "deterministic best")}, "
              + $"night id {nightId})"
            : $"MAJOR cascade of {chosen.Count}: {shapes} (draw first, then next-best "
              + $"by altitude; night id {nightId})";
        return true;
    }

    /// <summary>
    /// Drops latches from nights other than <paramref name="currentNightId"/> so a
    /// long-running server session does not accumulate dead entries.
    /// </summary>
    private void PruneStaleLatches(int currentNightId)
    {
        if (_partingLatches.Count == 0)
            return;
        List<(string, string)> stale = null;
        // Keys are collected first and removed afterwards, because removing from a Dictionary
        // while enumerating it throws.
        foreach ((var key, PartingLatch latch) in _partingLatches)
        {
            if (latch.NightId != currentNightId)
                (stale ??= new List<(string, string)>()).Add(key);
        }
        if (stale == null)
            return;
        foreach ((string playerUid, string pool) in stale)
            _partingLatches.Remove((playerUid, pool));
    }

    /// <summary>
    /// The per-night draw seed: FNV-1a over the pool code, the world seed, and the
    /// night id — stable within a night and varying across nights and worlds.
    /// </summary>
    public static int ComputeDrawSeed(int worldSeed, int nightId, string poolCode)
    {
        unchecked
        {
            // The order of mixing is pool code chars, then world seed, then night id. Changing the
            // order or the constants changes every draw for existing worlds. A null pool code
            // mixes in no chars.
            uint h = 2166136261u; // FNV-1a offset basis
            const uint FnvPrime = 16777619u;
            if (poolCode != null)
            {
                foreach (char ch in poolCode)
                {
                    h ^= ch;
                    h *= FnvPrime;
                }
            }
            // The casts to uint keep negative seeds and night ids as their two's-complement bits;
            // unchecked lets the multiplications wrap.
            h ^= (uint)worldSeed;
            h *= FnvPrime;
            h ^= (uint)nightId;
            h *= FnvPrime;
            return (int)h;
        }
    }

    /// <summary>
    /// A deterministic [0,1) scalar from a seed via a 32-bit integer hash finalizer.
    /// </summary>
    private static double Seed01(int seed)
    {
        unchecked
        {
            uint z = (uint)seed + 0x9E3779B9U;
            z = (z ^ (z >> 16)) * 0x21F0AAADU;
            z = (z ^ (z >> 15)) * 0x735A2D97U;
            z ^= z >> 15;
            // Dividing by 2^32 maps the full uint range into [0,1). The largest value, 4294967295,
            // gives just under 1.
            return z / 4294967296.0; // [0,1)
        }
    }

    /// <summary>
    /// The seeded WEIGHTED pick: each eligible candidate's weight is its altitude (Y),
    /// drawn over the cumulative weight by the seeded scalar. A candidate at or below the
    /// horizon is never drawn. Null when nothing eligible carries a positive weight.
    /// </summary>
    public static PickCandidate WeightedPick(IReadOnlyList<PickCandidate> candidates, int seed)
    {
        if (candidates == null || candidates.Count == 0)
            return null;

        double total = 0;
        foreach (PickCandidate c in candidates)
        {
            // Candidates at or below the horizon add no weight, so they can never be drawn.
            if (c.Eligible && c.AltitudeY > 0f)
                total += c.AltitudeY;
        }
        if (total <= 0)
            return null;

        // Example: altitudes 0.2 and 0.6 give a total of 0.8. A scalar of 0.5 gives a pick of 0.4.
        // After subtracting 0.2 it is still 0.2, not below zero; after subtracting 0.6 it is -0.4,
        // so the second candidate is drawn.
        double pick = Seed01(seed) * total;
        PickCandidate last = null;
        foreach (PickCandidate c in candidates)
        {
            if (!c.Eligible || c.AltitudeY <= 0f)
                continue;
            last = c; // the fallback for a hair's-width floating edge
            pick -= c.AltitudeY;
            if (pick < 0)
                return c;
        }
        // This is reached only when rounding leaves the pick at or above zero after the last
        // weighted candidate.
        return last;
    }

    /// <summary>
    /// The cascade selection: the drawn first shape plus the highest-altitude eligible
    /// companions up to <paramref name="maxShapes"/>, ordered by descending altitude then
    /// pool index. Never empty; a single-element list when the cap is one or nothing else
    /// is eligible.
    /// </summary>
    public static List<PickCandidate> SelectCascade(
        IReadOnlyList<PickCandidate> candidates, PickCandidate first, int maxShapes)
    {
        List<PickCandidate> chosen = new List<PickCandidate> { first };
        // When the cap is one or less, or there is no candidate list, the result is just the first
        // shape.
        if (candidates == null || maxShapes <= 1)
            return chosen;

        // The first shape is excluded by reference, not by code. Ties in altitude fall to the
        // lower pool index, so the order is stable.
        foreach (PickCandidate c in candidates
                     .Where(c => c.Eligible && !ReferenceEquals(c, first))
                     .OrderByDescending(c => c.AltitudeY)
                     .ThenBy(c => c.PoolIndex))
        {
            chosen.Add(c);
            if (chosen.Count >= maxShapes)
                break;
        }
        return chosen;
    }

    /// <summary>
    /// The parting privilege for a cloud-blocked sky: a Major hook always holds it; a minor
    /// hook holds it only when the attuned privilege is enabled and the player has a witness
    /// state of rung 4 or more for one of the pool's constellations.
    /// <paramref name="witnessStates"/> are the player's known entries,
    /// <paramref name="poolCodes"/> the pool's constellation codes.
    /// </summary>
    public static bool HasPartingPrivilege(
        TriggerMagnitude magnitude, bool attunedPrivilegeEnabled,
        IReadOnlyCollection<ConstellationWitnessState> witnessStates,
        IReadOnlyCollection<string> poolCodes)
    {
        if (magnitude == TriggerMagnitude.Major)
            return true;
        if (!attunedPrivilegeEnabled || witnessStates == null || poolCodes == null)
            return false;
        foreach (ConstellationWitnessState state in witnessStates)
        {
            // A rung of 4 or higher on any of the pool's constellations grants a minor hook the
            // parting privilege.
            if (state != null && state.RungValue >= 4
                && poolCodes.Contains(state.Code))
                return true;
        }
        return false;
    }

    /// <summary>The once-per-night request latch for one (player, pool).</summary>
    private struct PartingLatch
    {
        public int NightId;
        public long InitiatedMs;
    }
}
