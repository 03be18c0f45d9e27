using System;
using System.Collections.Generic;
using RenteVo.Config;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems;

/// <summary>
/// Server-side watcher that monitors near-miss sites.
/// <para>
/// Runs every 5 seconds. For each watched site it checks:
/// 1. Time — is it evening?
/// 2. Ley-line cooldown — has the cooldown elapsed?
/// 3. Chamber intactness — ceiling + enclosure still there?
/// 4. Lantern line — is a copper lantern line still found nearby?
///
/// When all four hold and a player is inside the chamber, the watcher
/// auto-triggers the ritual via <see cref="MadnessConsecrationHost.Begin"/>.
/// </para>
/// <para>
/// Auto-dismisses sites older than 2 in-game days (counted from the
/// registration day).
/// </para>
/// </summary>
internal class RitualSiteWatcher
{
    private const int TickIntervalMs = 5000;
    private const double ExpiryDays = 2;
    private const int DeduplicationDistSq = 8 * 8;

    private readonly ICoreServerAPI _sapi;
    private long _tickListenerId;
    private readonly List<WatchedSite> _sites = new();

    /// <summary>Evening band: 17:00–23:00 of a 24-hour day.</summary>
    internal const float EveningStartFraction = 17f / 24f;
    internal const float EveningEndFraction = 23f / 24f;

    public RitualSiteWatcher(ICoreServerAPI sapi)
    {
        _sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
        _tickListenerId = sapi.Event.RegisterGameTickListener(OnWatcherTick, TickIntervalMs);
    }

    public void Dispose()
    {
        if (_tickListenerId != 0)
        {
            _sapi.Event.UnregisterGameTickListener(_tickListenerId);
            _tickListenerId = 0;
        }
        _sites.Clear();
    }

    // --- Public API ------------------------------------------------------

    /// <summary>
    /// Register a new near-miss site. If a site already exists within 8 blocks,
    /// replaces it (keeps only the most recent observation).
    /// </summary>
    public void Register(BlockPos epicentre, string playerUid, RitualDefinition definition,
                         NearMissReason reasons)
    {
        if (epicentre == null || definition == null) return;

        // Dedup: remove any existing site within 8 blocks.
        for (int i = _sites.Count - 1; i >= 0; i--)
        {
            var ex = _sites[i];
            int dx = epicentre.X - ex.Epicentre.X;
            int dy = epicentre.Y - ex.Epicentre.Y;
            int dz = epicentre.Z - ex.Epicentre.Z;
            // Squared distance avoids a square root; 8*8 = 64, so a site at offset (5,5,3) has 59
            // and is replaced, while one at (8,0,0) has exactly 64 and is kept.
            if (dx * dx + dy * dy + dz * dz < DeduplicationDistSq)
                _sites.RemoveAt(i);
        }

        // The epicentre is copied so later changes to the caller's BlockPos cannot move the
        // watched site.
        _sites.Add(new WatchedSite
        {
            Epicentre = epicentre.Copy(),
            PlayerUid = playerUid,
            Definition = definition,
            RegisteredAtDay = _sapi.World.Calendar.TotalDays,
            FailedConditions = reasons
        });

        ModLog.Debug(_sapi.Logger,
            $"[RA site-watcher] Registered near-miss at {epicentre} " +
            $"(reasons={reasons}, player={playerUid}). " +
            $"Watch list size: {_sites.Count}");
    }

    /// <summary>Number of currently watched sites (for admin info).</summary>
    public int WatchedCount => _sites.Count;

    // --- Watcher tick ----------------------------------------------------

    private void OnWatcherTick(float dt)
    {
        if (_sites.Count == 0) return;

        var config = RenteVoModSystem.Config;
        var activeHosts = RenteVoModSystem.ActionHosts;
        double now = _sapi.World.Calendar.TotalDays;

        // Backwards loop because most branches remove the current site; removing at i leaves the
        // lower indices untouched.
        for (int i = _sites.Count - 1; i >= 0; i--)
        {
            var site = _sites[i];

            // --- Expiry check ---
            if (now - site.RegisteredAtDay > ExpiryDays)
            {
                ModLog.Debug(_sapi.Logger,
                    $"[RA site-watcher] Expired site at {site.Epicentre} " +
                    $"(age={now - site.RegisteredAtDay:F2} days).");
                _sites.RemoveAt(i);
                continue;
            }

            // --- Already active ritual check ---
            // If a ritual is already running near this site, don't double-start.
            if (IsRitualActiveNear(site.Epicentre, activeHosts))
            {
                ModLog.Debug(_sapi.Logger,
                    $"[RA site-watcher] Removing {site.Epicentre} — ritual already active nearby.");
                _sites.RemoveAt(i);
                continue;
            }

            // --- Condition check ---
            if (!IsEvening()) continue;  // not evening yet, keep watching

            // Cooldown only delays; the site stays on the list and is rechecked on the next tick.
            if (IsLeyLineOnCooldown(site.Epicentre, config))
            {
                ModLog.Debug(_sapi.Logger,
                    $"[RA site-watcher] {site.Epicentre} — evening OK but ley-line still on cooldown.");
                continue;
            }

            // The chamber is probed only after the cheaper time and cooldown checks pass, since
            // this walks world blocks.
            var chamberResult = WorldRegionProbe.ProbeChamber(
                _sapi.World, site.Epicentre, 1000, 10, 3, 1);

            // A broken chamber removes the site for good; rebuilding needs a new near-miss
            // registration.
            if (chamberResult.FailureReason != ChamberFailureReason.None)
            {
                ModLog.Debug(_sapi.Logger,
                    $"[RA site-watcher] Removing {site.Epicentre} — " +
                    $"chamber broken: {chamberResult.FailureReason}");
                _sites.RemoveAt(i);
                continue;
            }

            if (!WorldRegionProbe.FindLanternLineNearby(
                    _sapi.World, site.Epicentre, "copper", 10).HasValue)
            {
                ModLog.Debug(_sapi.Logger,
                    $"[RA site-watcher] Removing {site.Epicentre} — lantern line no longer valid.");
                _sites.RemoveAt(i);
                continue;
            }

            // --- Player presence check ---
            if (!IsAnyPlayerInChamber(chamberResult))
            {
                // No player yet — keep watching.
                ModLog.Debug(_sapi.Logger,
                    $"[RA site-watcher] {site.Epicentre} — all conditions met " +
                    $"but no player in chamber. Waiting.");
                continue;
            }

            // --- All conditions met, player present — auto-start! ---
            _sites.RemoveAt(i);
            // The site is removed before the start attempt, so a refused or throwing Begin is
            // never retried for this site.
            TryAutoStart(site, config);
        }
    }

    internal bool IsEvening()
    {
        var cal = _sapi.World.Calendar;
        // HourOfDay divided by HoursPerDay gives a day fraction independent of the calendar's day
        // length; with 24 hours, 17.0 gives 0.708 and counts as evening, 23.0 does not.
        float fraction = cal.HourOfDay / cal.HoursPerDay;
        return fraction >= EveningStartFraction && fraction < EveningEndFraction;
    }

    internal bool IsLeyLineOnCooldown(BlockPos pos, RitualConfig config)
    {
        // Zero or negative configured days turns the cooldown off entirely.
        if (config.LeyLineCooldownDays <= 0) return false;
        var tracker = RenteVoModSystem.LeyLineCooldowns;
        // Without a tracker no cooldown is enforced.
        if (tracker == null) return false;

        double remaining = tracker.GetCooldownRemaining(
            _sapi.World.Seed, pos.X, pos.Z,
            _sapi.World.Calendar.TotalDays,
            config.LeyLineCooldownDays,
            config.LeyLineTileSize,
            config.LeyLineJitter);
        return remaining > 0.0;
    }

    internal static bool IsRitualActiveNear(BlockPos pos,
        HashSet<ILocatableRitualHost> hosts)
    {
        if (hosts == null || hosts.Count == 0) return false;
        foreach (var h in hosts)
        {
            int dx = pos.X - h.Epicentre.X;
            int dy = pos.Y - h.Epicentre.Y;
            int dz = pos.Z - h.Epicentre.Z;
            // 400 is 20 squared, so a host within about 20 blocks counts as near, a wider radius
            // than the 8-block dedup.
            if (dx * dx + dy * dy + dz * dz < 400)
                return true;
        }
        return false;
    }

    private bool IsAnyPlayerInChamber(ChamberProbeResult chamberResult)
    {
        var interior = chamberResult.InteriorCells;
        // With no interior cells nobody can be inside, so auto-start is impossible for this probe.
        if (interior == null || interior.Count == 0) return false;

        foreach (var player in _sapi.World.AllOnlinePlayers)
        {
            var entity = player?.Entity;
            if (entity == null) continue;

            var pos = entity.Pos.AsBlockPos;
            // Membership is tested with (x, y, z) tuples, so this must match the tuple form the
            // interior set holds.
            var cell = new ValueTuple<int, int, int>(pos.X, pos.Y, pos.Z);
            if (interior.Contains(cell))
                return true;

            // Also check the block below (player feet) in case they're
            // standing on the floor.
            var cellBelow = new ValueTuple<int, int, int>(pos.X, pos.Y - 1, pos.Z);
            if (interior.Contains(cellBelow))
                return true;
        }
        return false;
    }

    // --- Auto-start ------------------------------------------------------

    private void TryAutoStart(WatchedSite site, RitualConfig config)
    {
        _sapi.Logger.Notification(
            $"[RA site-watcher] All conditions met at {site.Epicentre} — " +
            $"auto-starting ritual '{site.Definition.Id}'.");

        var host = new MadnessConsecrationHost(
            _sapi, site.Epicentre, site.PlayerUid, site.Definition);

        bool started;
        // Begin runs inside try so one failing host cannot break the watcher tick; the host is
        // disposed on every path where it is not added.
        try
        {
            started = host.Begin();
        }
        catch (Exception ex)
        {
            host.Dispose();
            _sapi.Logger.Error($"[RA site-watcher] Begin() threw: {ex.Message}");
            return;
        }

        if (!started)
        {
            host.Dispose();
            ModLog.Debug(_sapi.Logger,
                $"[RA site-watcher] Begin() refused (phase={host.State.Phase}).");
            return;
        }

        // The host is added to the active set only after Begin returns true, which is what
        // IsRitualActiveNear checks on later ticks.
        RenteVoModSystem.ActionHosts?.Add(host);
        _sapi.Logger.Notification(
            $"[RA site-watcher] Successfully auto-started ritual " +
            $"'{site.Definition.Id}' at {site.Epicentre}.");
    }
}
