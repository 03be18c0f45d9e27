using System;
using System.Collections.Generic;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems;

/// <summary>
/// Server-side listener for <see cref="RitualWardZoneEvents"/> that produces the player-visible
/// FX (particle burst, sound cue, optional chat line, client toast packet) when a player crosses a
/// ritual ward zone. Entering plays a particle burst and a deep-bell sound; leaving plays a latch
/// click. The chat line is throttled with the shared <see cref="ZoneReminderTracker"/>.
/// </summary>
public class WardFxSystem : ModSystem
{
    // SAFE: cosmetic FX. UI-only. No balance impact.
    // Enter SFX: deep-bell chime — descending into a sanctum has gravity.
    private static readonly AssetLocation EnterSoundAsset = new("game", "sounds/effect/deepbell");
    // Exit SFX: latch click — door closing / decision made.
    private static readonly AssetLocation ExitSoundAsset = new("game", "sounds/effect/latch");
    // Enter particle colour: pale silver-violet, ARGB packed.
    private static readonly int EnterParticleColor = ColorUtil.ColorFromRgba(200, 180, 220, 255);

    private ICoreServerAPI? sapi;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
    /// <summary>
    /// Runs just after systems ordered at 1.1 or lower, so the shared config and reminder tracker
    /// read below are expected to exist by then.
    /// </summary>
    public override double ExecuteOrder() => 1.1;

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;

        // SAFE: event subscription is no-op without a player present.
        RitualWardZoneEvents.OnPlayerEnteredWardZone += OnEntered;
        // Both handlers are static events; Dispose must remove exactly these two delegates, or a
        // reloaded system would fire FX twice per crossing.
        RitualWardZoneEvents.OnPlayerExitedWardZone += OnExited;

        var cfg = RenteVoModSystem.Config;
        api.Logger.Notification(
            $"[RenteVo] WardFxSystem armed " +
            $"(zone reminders: base {cfg.ZoneReminderHours}h, wild {cfg.ZoneReminderWildHours}h).");
    }

    public override void Dispose()
    {
        // Unsubscribing and nulling sapi means any event still in flight hits the null guard in
        // each handler and does nothing.
        base.Dispose();
        RitualWardZoneEvents.OnPlayerEnteredWardZone -= OnEntered;
        RitualWardZoneEvents.OnPlayerExitedWardZone -= OnExited;
        sapi = null;
    }

    // -----------------------------------------------------------------
    // Event handlers
    // -----------------------------------------------------------------

    private void OnEntered(PlayerWardZoneTransitionEventArgs args)
    {
        // Order matters only for the chat line: the throttle check reads claims and the calendar,
        // so it runs after the cheap cosmetic calls and before the packet, which is never
        // throttled.
        if (sapi is null) return;
        // SAFE: cosmetic only.
        SpawnEnterParticles(args);
        PlaySoundForPlayer(args.Player, EnterSoundAsset);
        MaybeSendEnterMessage(args);
        SendWardTransitionPacket(args.Player, entered: true);
    }

    private void OnExited(PlayerWardZoneTransitionEventArgs args)
    {
        if (sapi is null) return;
        // SAFE: cosmetic only.
        PlaySoundForPlayer(args.Player, ExitSoundAsset);
        MaybeSendExitMessage(args);
        SendWardTransitionPacket(args.Player, entered: false);
    }

    // -----------------------------------------------------------------
    // Client toast — sent unconditionally on every transition, independent
    // of the chat-line throttle, so the on-screen toast always fires when
    // the player crosses the boundary.
    // -----------------------------------------------------------------

    private static void SendWardTransitionPacket(IServerPlayer player, bool entered)
    {
        // No network channel means no toast; the particles, sound and chat line above still run.
        var net = RenteVoModSystem.RitualNet;
        if (net is null) return;
        net.SendWardZoneTransition(player, new WardZoneTransitionPacket { Entered = entered });
    }

    // -----------------------------------------------------------------
    // Particle burst — one tight cluster around the player.
    // -----------------------------------------------------------------

    private void SpawnEnterParticles(PlayerWardZoneTransitionEventArgs args)
    {
        if (sapi is null) return;
        // SAFE: cosmetic only.
        Vec3d origin = args.PlayerPos.ToVec3d().Add(0.5, 1.0, 0.5);
        var props = new SimpleParticleProperties(
            minQuantity: 40f,
            maxQuantity: 60f,
            color: EnterParticleColor,
            minPos: origin.AddCopy(-0.6, -0.4, -0.6),
            maxPos: origin.AddCopy(0.6, 0.6, 0.6),
            minVelocity: new Vec3f(-0.3f, 0.05f, -0.3f),
            maxVelocity: new Vec3f(0.3f, 0.45f, 0.3f),
            lifeLength: 1.2f,
            gravityEffect: -0.02f,
            minSize: 0.2f,
            maxSize: 0.4f,
            model: EnumParticleModel.Quad);
        // Packed vertex flags for the quads; the low bits of VertexFlags hold the glow level in
        // this API, so 64 gives a mild glow.
        props.VertexFlags = 64;
        sapi.World.SpawnParticles(props, args.Player);
    }

    // -----------------------------------------------------------------
    // Sound cue — skipped when the player has no entity position.
    // -----------------------------------------------------------------

    private void PlaySoundForPlayer(IServerPlayer? player, AssetLocation asset)
    {
        if (sapi is null) return;
        // A player without a loaded entity, for example mid-login or dead, gets no sound; the
        // position is only used as this presence check.
        if (player?.Entity?.Pos is not { } playerPos) return;
        // SAFE: cosmetic only.
        sapi.World.PlaySoundFor(asset, player, randomizePitch: false, range: 16f, volume: 0.7f);
    }

    // -----------------------------------------------------------------
    // Chat line — optional, throttled with the shared reminder tracker.
    // -----------------------------------------------------------------

    private void MaybeSendEnterMessage(PlayerWardZoneTransitionEventArgs args)
    {
        if (sapi is null) return;
        if (!ShouldSendWardLine(args.Player, args.Zone, isEnter: true)) return;
        var msg = Lang.Get("rentevo:ward-enter");
        args.Player.SendMessage(GlobalConstants.GeneralChatGroup, msg, EnumChatType.Notification, null);
    }

    private void MaybeSendExitMessage(PlayerWardZoneTransitionEventArgs args)
    {
        if (sapi is null) return;
        if (!ShouldSendWardLine(args.Player, args.Zone, isEnter: false)) return;
        var msg = Lang.Get("rentevo:ward-exit");
        args.Player.SendMessage(GlobalConstants.GeneralChatGroup, msg, EnumChatType.Notification, null);
    }

    private bool ShouldSendWardLine(IServerPlayer player, ProtectedZone? zone, bool isEnter)
    {
        if (sapi is null) return false;
        var cfg = RenteVoModSystem.Config;
        // With the throttle off every crossing sends its chat line, and the tracker is neither
        // read nor updated.
        if (!cfg.ZoneReminderThrottleEnabled) return true;

        // A ward touching land the player may build on uses the base interval; any other ward, or
        // a null zone, uses the wild interval.
        double intervalHours = zone is not null && ZoneClaimCheck.WardOverlapsPlayerClaim(sapi, player, zone)
            ? cfg.ZoneReminderHours
            : cfg.ZoneReminderWildHours;
        // A non-positive interval for the chosen kind of zone means always send, matching the same
        // rule inside ShouldRemind.
        if (intervalHours <= 0) return true; // gate-level toggle: always fire

        double nowHours = sapi.World.Calendar.TotalHours;
        // Null zones and the test zone share id 0, so they share one throttle slot per direction.
        long zoneId = zone?.Id ?? 0;
        // Enter and exit are throttled separately, e.g. player "abc" in zone 12 uses
        // "abc|ward:12:in" and "abc|ward:12:out" in the tracker.
        string zoneKey = "ward:" + zoneId + (isEnter ? ":in" : ":out");
        return RenteVoModSystem.ZoneReminders.ShouldRemind(player.PlayerUID, zoneKey, nowHours, intervalHours);
    }

    // -----------------------------------------------------------------
    // Test path — fires a synthetic Enter+Exit pair at the calling player's
    // position using the same code path as the real event hook.
    // -----------------------------------------------------------------

    /// <summary>
    /// Manually fires the Enter + Exit cosmetic pair for the supplied player. Synthesises the
    /// event args with a sentinel <see cref="ProtectedZone"/> (Id=0, no grace period).
    /// </summary>
    public void FireTestPair(IServerPlayer player)
    {
        if (sapi is null) return;
        if (player?.Entity is null) return;
        var pos = new BlockPos(
            (int)Math.Floor(player.Entity.Pos.X),
            (int)Math.Floor(player.Entity.Pos.Y),
            (int)Math.Floor(player.Entity.Pos.Z));

        // Sentinel zone centred on the player.
        var zone = new ProtectedZone
        {
            Id = 0,
            TemplateId = "rentevo:synthetic-test-zone",
            FormationTier = "test",
            InnerSide = 5,
            CentroidX = pos.X,
            CentroidY = pos.Y,
            CentroidZ = pos.Z,
            HalfExtentXZ = 7,
            HalfExtentY = 8,
            CornerCoords = new List<int>(),
        };
        // No grace period, so the synthetic zone behaves like a plain active ward.
        zone.GracePeriodExpiryHour = null;
        var args = new PlayerWardZoneTransitionEventArgs(player, pos, zone, sapi);

        // Enter then exit, through the same handlers as real events, so throttling and claim
        // checks apply to the test pair too.
        OnEntered(args);
        OnExited(args);
    }
}
