// The part of RenteVoModSystem that holds the server handlers the start wires (game events, patch
// events and client requests) and the sync packets it pushes to a player.
using System;
using System.Linq;
using RenteVo.Idol;
using RenteVo.Shipwright.Fixtures;
using RenteVo.Shipwright.Mastery;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;
using RenteVo.Totem;
using RenteVo.Totem.Altar;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo;

public partial class RenteVoModSystem : ModSystem
{
    /// <summary>
    /// ProbeRitualSite does nothing while this is unset.
    /// </summary>
    internal static RitualSiteWatcher SiteWatcher { get; set; }

    /// <summary>
    /// One budget per handler kind, each passed to LogHandlerThrow for its own handler's
    /// exceptions.
    /// </summary>
    private static readonly LogBudget BreakBudget = new(5), DeathBudget = new(5), CollectBudget = new(5), GraceBudget = new(5);

    // ---- Sync packets ----

    /// <summary>The player's discovered clues with their current stage, and the ritual advancement cooldowns.</summary>
    public static ClueStateSyncPacket BuildClueStateSyncPacket(string playerUid, double nowHours)
    {
        // The reveal delay is 0 when no config is loaded.
        var packet = new ClueStateSyncPacket { HintRevealDelayHours = Config?.HintRevealDelayHours ?? 0f };
        foreach (string clueId in ClueProgression.GetDiscoveredClueIds(playerUid))
        {
            ScrollClueDefinition def = ScrollClues.Get(clueId);
            // Clues without a definition or a progress record are left out of the packet.
            if (def == null || !ClueProgression.TryGetProgress(playerUid, clueId, out var progress)) continue;
            // For a clue with 4 stages the last index is 3, and reaching it marks the entry
            // FullyDecoded.
            int lastStage = def.Stages.Count - 1;
            int stage = ClueProgression.ComputeCurrentStage(playerUid, clueId, nowHours, Config?.PassiveDecodeHours ?? 0, lastStage);
            packet.Entries.Add(new ClueStateEntry
            {
                ClueId = clueId, RitualId = def.RitualId, Title = def.Title, CurrentStage = stage, MaxStages = def.Stages.Count,
                SortOrder = def.SortOrder, DiscoveredAtHours = progress.DiscoveredAtHours, FullyDecoded = stage >= lastStage,
            });
        }
        // Several clues can share a ritual, so each ritual gets a single cooldown entry.
        foreach (string ritualId in packet.Entries.Select(e => e.RitualId).Distinct())
        {
            double last = ClueProgression.GetLastAdvancementHour(playerUid, ritualId);
            // A negative hour means the ritual was never advanced, so no cooldown is sent.
            if (last < 0) continue;
            // Falls back from the probe manager's effective value to the config value, then to 0.
            double cooldown = ProbeManager?.GetEffectiveAdvancementCooldownHours(ritualId) ?? Config?.ClueAdvancementCooldownHours ?? 0;
            // Example: last advancement at hour 100 with a 24 hour cooldown ends at hour 124.
            packet.RitualCooldowns.Add(new RitualCooldownEntry { RitualId = ritualId, CooldownEndsAtHours = last + cooldown });
        }
        return packet;
    }

    /// <summary>Per idol template: pattern known, mastery tier and pop-off counts, materials; fixture mastery; popped multiblocks.</summary>
    public static void PushIdolStateToPlayer(IServerPlayer player)
    {
        if (player == null || RitualNet == null) return;
        var packet = new IdolStateSyncPacket();
        foreach (var kv in IdolTemplates.AllTemplates)
        {
            // One entry per loaded idol template, whether or not the player knows its pattern.
            var snap = IdolMasteryTracker.GetSnapshot(player, kv.Key);
            packet.Entries.Add(new IdolStateEntry
            {
                TemplateId = kv.Key, PatternKnown = IdolPatternRewardOutcome.PlayerKnowsPattern(player, kv.Key), MasteryTier = snap.Tier,
                NoviceCount = snap.NoviceCount, PracticedCount = snap.PracticedCount, SkilledCount = snap.SkilledCount, MasterCount = snap.MasterCount,
            });
            packet.TemplateRecipes.Add(new IdolRecipeEntry { TemplateId = kv.Key, Materials = kv.Value.RequiredMaterials.ToList() });
        }
        foreach (var s in ShipwrightMasteryTracker.GetAllSnapshots(player))
            packet.ShipwrightFixtureMastery.Add(new ShipwrightMasteryEntry { TemplateId = s.TemplateId, Count = s.Count, Band = s.Band });
        // Only manifests registered now are checked against the player's popped flags.
        packet.PoppedMultiblockIds.AddRange(MultiblockManifests.AllManifests.Keys.Where(id => MultiblockPopOffTracker.HasPopped(player, id)));
        RitualNet.SendIdolStateTo(player, packet);
    }

    /// <summary>The journeys the player has discovered: stage, completion and the hint tier unlocked by now.</summary>
    public static void PushJourneyStateToPlayer(IServerPlayer player)
    {
        if (player == null || RitualNet == null || JourneyManager == null) return;
        string uid = player.PlayerUID;
        // Without a calendar, hint tiers are computed at hour 0.
        double nowHours = player.Entity?.World?.Calendar?.TotalHours ?? 0;
        var packet = new SpiritJourneySyncPacket();
        foreach (string totemType in SpiritJourneyDefinitionFactory.TotemTypes)
        {
            // Undiscovered journeys are left out.
            if (!JourneyManager.HasDiscovered(uid, totemType)) continue;
            packet.Entries.Add(new SpiritJourneyEntry
            {
                TotemTypeId = totemType, CurrentStage = JourneyManager.GetCurrentStage(uid, totemType),
                MaxStages = SpiritJourneyDefinitionFactory.StagesPerJourney, IsComplete = JourneyManager.IsJourneyComplete(uid, totemType),
                HintTier = JourneyManager.GetUnlockedHintTier(uid, totemType, nowHours),
                // Each completed stage reveals one more vertex of the totem's activation order.
                ActivationCode = JourneyManager.Sequences.GetGenerator(totemType)?.RevealSequenceElements(
                    JourneyManager.IsJourneyComplete(uid, totemType) ? TotemSequenceGenerator.VERTEX_COUNT
                        : JourneyManager.GetCurrentStage(uid, totemType)) ?? Array.Empty<int>(),
            });
        }
        // The packet may be empty if nothing is discovered.
        RitualNet.SendJourneyStateTo(player, packet);
    }

    /// <summary>The totem recharge mastery of every totem type the player has state for.</summary>
    public static void PushTotemMasteryToPlayer(IServerPlayer player)
    {
        if (player == null || RitualNet == null) return;
        var packet = new TotemMasterySyncPacket();
        // Reports only the totem types the player has tracked state for.
        foreach (var s in TotemMasteryTracker.GetFullReport(player, TotemMasteryTracker.GetTrackedTypes(player), Config))
            packet.Entries.Add(new TotemMasteryEntry { TotemTypeId = s.TotemType, CurrentTier = s.Tier, CreditsEarned = s.Credits, CreditsNeeded = s.CreditsForNextUnlock, WireframeUnlocked = s.WireframeUnlocked });
        // One type:tier:credits:wireframe item per entry, joined with ';', for example
        // ID:2:15:True.
        packet.Fingerprint = string.Join(";", packet.Entries.Select(e => $"{e.TotemTypeId}:{e.CurrentTier}:{e.CreditsEarned}:{e.WireframeUnlocked}"));
        RitualNet.SendTotemMasteryTo(player, packet);
    }

    // ---- Joins and client requests ----

    private void SendClueSync(IServerPlayer player) => RitualNet?.SendClueStateTo(player, BuildClueStateSyncPacket(player.PlayerUID, sapi.World.Calendar.TotalHours));
    /// <summary>
    /// Joining and an explicit client request both lead to the same push, so each sync kind has a
    /// pair of handlers.
    /// </summary>
    private void OnPlayerNowPlaying_SendClueSync(IServerPlayer player) => SendClueSync(player);
    private void OnClientRequestedClueSync(IServerPlayer player) => SendClueSync(player);
    private void OnPlayerNowPlaying_SendIdolSync(IServerPlayer player) => PushIdolStateToPlayer(player);
    private void OnClientRequestedIdolSync(IServerPlayer player) => PushIdolStateToPlayer(player);
    private void OnPlayerNowPlaying_SendJourneySync(IServerPlayer player) => PushJourneyStateToPlayer(player);
    private void OnClientRequestedJourneySync(IServerPlayer player) => PushJourneyStateToPlayer(player);
    private void OnPlayerNowPlaying_SendTotemMasterySync(IServerPlayer player) => PushTotemMasteryToPlayer(player);
    private void OnClientRequestedTotemMasterySync(IServerPlayer player) => PushTotemMasteryToPlayer(player);

    /// <summary>Players who may control the server may change the world configuration.</summary>
    private void OnPlayerNowPlaying_SendConfigAccess(IServerPlayer player)
        => RitualNet?.SendConfigMenuAccess(player, new ConfigMenuAccessPacket { WorldAccessGranted = player.HasPrivilege(Privilege.controlserver) });

    /// <summary>A grace stamp saved with the player would pin them on joining; it is cleared.</summary>
    private void OnPlayerNowPlaying_Tracer(IServerPlayer player) => BoatBlockGraceTracker.ClearGrace(player.Entity);

    /// <summary>
    /// Joining inside a prepared chamber is probed like placing a lantern.
    /// </summary>
    private void OnPlayerNowPlaying_ProbeRitualSite(IServerPlayer player) => ProbeRitualSite(player);

    /// <summary>The altar's state, with the selected ritual when the altar is idle and the ritual known.</summary>
    private void ServeSelectionUpdateRequest(IServerPlayer player, RitualSelectionPacket pkt)
    {
        // The host is matched by exact epicentre; null when none matches or no hosts exist.
        var host = ActionHosts?.FirstOrDefault(h => h.Epicentre.X == pkt.X && h.Epicentre.Y == pkt.Y && h.Epicentre.Z == pkt.Z);
        // With no host, the phase reads Idle and the packet's ritual is echoed only if it is
        // known, else "". The charge budget is filled only for hosts that implement
        // IRitualTickHost.
        RitualNet.SendStateTo(player, new RitualStatePacket
        {
            HostId = $"{pkt.X},{pkt.Y},{pkt.Z}",
            Phase = (int)(host?.State.Phase ?? RitualPhase.Idle),
            ActiveRitualId = host?.State.ActiveRitualId ?? (Rituals.Get(pkt.RitualId) != null ? pkt.RitualId : ""),
            ChargeElapsedSeconds = host?.State.ChargeElapsedSeconds ?? 0,
            CooldownElapsedSeconds = host?.State.CooldownElapsedSeconds ?? 0,
            ChargeBudgetSeconds = (host as IRitualTickHost)?.ChargeBudgetSeconds ?? 0,
        });
    }

    private void HandleAutoChiselRequest(IServerPlayer player, IdolAutoChiselRequestPacket pkt) => IdolAutoChiselService.HandleRequest(sapi, IdolTemplates, player, pkt);
    private void HandleScrollRotateRequest(IServerPlayer player, IdolScrollRotateRequestPacket pkt) => IdolScrollRotateService.HandleRequest(sapi, IdolTemplates, player, pkt);
    /// <summary>
    /// The service checks reach, segment and claim before re-stamping.
    /// </summary>
    private void HandleSegmentPickRequest(IServerPlayer player, MultiblockSegmentPickPacket pkt) => MultiblockSegmentPickService.HandleRequest(sapi, MultiblockManifests, player, pkt);
    private void HandleOarPlacementProbeRequest(IServerPlayer player, OarPlacementProbeRequestPacket pkt) => OarPlacementProbeService.HandleProbeRequest(sapi, player, pkt);
    private void HandleOarPlacementDial(IServerPlayer player, OarPlacementDialPacket pkt) => OarPlacementProbeService.HandleDialRequest(sapi, player, pkt);
    private void HandleScrollReadNotified(IServerPlayer player, string clueId) => ProbeManager?.OnScrollRead(player, clueId, sapi.World.Calendar.TotalHours);

    // ---- World events ----

    /// <summary>A live lockout on the cell refuses the access.</summary>
    private EnumWorldAccessResponse OnTestBlockAccess_LockoutCheck(IPlayer player, BlockSelection blockSel, EnumBlockAccessFlags accessType, ref string claimant, EnumWorldAccessResponse response)
    {
        // Only a granted access can be turned into a denial; denials and missing positions pass
        // through.
        if (response != EnumWorldAccessResponse.Granted || blockSel?.Position == null || Lockouts == null) return response;
        // Use checks the Use lockout; every other access type checks Build and Break together.
        var flags = accessType == EnumBlockAccessFlags.Use ? LockoutAccessFlags.Use : LockoutAccessFlags.Build | LockoutAccessFlags.Break;
        var p = blockSel.Position;
        // Lockout time is in seconds: 90500 ms becomes 90.5.
        if (!Lockouts.IsLocked(p.X, p.Y, p.Z, flags, sapi.World.ElapsedMilliseconds / 1000.0)) return response;
        // Names this mod as the claimant behind the denial.
        claimant = "rentevo:ritual";
        return EnumWorldAccessResponse.DeniedByMod;
    }

    private void OnBreakBlock(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel)
    {
        // Exceptions are counted and logged here so they do not leave the event handler.
        try { ProbeManager?.OnBlockChanged(byPlayer, blockSel.Position, true, sapi.World.GetBlock(oldblockId)); }
        catch (Exception ex) { Diag_DidBreakProbeThrows++; LogHandlerThrow(BreakBudget, "didbreak", ex); }
    }

    private void OnEntityDeath_PathB(Entity entity, DamageSource damageSource)
    {
        try
        {
            // Only kills whose cause is an online player are passed to the probes.
            if (damageSource?.GetCauseEntity() is EntityPlayer killer && sapi.World.PlayerByUid(killer.PlayerUID) is IServerPlayer player)
                ProbeManager?.OnEntityKilled(player, entity);
        }
        catch (Exception ex) { Diag_EntityDeathProbeThrows++; LogHandlerThrow(DeathBudget, "entitydeath", ex); }
    }

    /// <summary>The "onitemcollected" message: a tree with the "itemstack" and the collector's "byentityid".</summary>
    private void OnEntityItemCollected(string eventName, ref EnumHandling handling, IAttribute data)
    {
        try
        {
            // Payloads that are not attribute trees are ignored.
            if (data is not ITreeAttribute tree) return;
            // The collector must resolve to a player entity that is an online server player.
            if (sapi.World.GetEntityById(tree.GetLong("byentityid")) is EntityPlayer ep && sapi.World.PlayerByUid(ep.PlayerUID) is IServerPlayer player)
                ProbeManager?.OnItemPickup(player, tree.GetItemstack("itemstack"));
        }
        catch (Exception ex) { Diag_ItemCollectedThrows++; LogHandlerThrow(CollectBudget, "itemcollected", ex); }
    }

    private void OnDidBreakBlock_TracerBlockChanges(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel) => BoatGraceOnBlockChanged(byPlayer, blockSel);
    private void OnDidPlaceBlock_TracerBlockChanges(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel, ItemStack withItemStack) => BoatGraceOnBlockChanged(byPlayer, blockSel);

    /// <summary>
    /// The player name may be null when no player caused the change.
    /// </summary>
    private void BoatGraceOnBlockChanged(IServerPlayer byPlayer, BlockSelection blockSel)
    {
        try { BoatBlockGraceTracker.OnShipBlockChanged(sapi, blockSel, byPlayer?.PlayerName); }
        catch (Exception ex) { Diag_BoatGraceThrows++; LogHandlerThrow(GraceBudget, "boatgrace", ex); }
    }

    /// <summary>Inside an active protective barrier the instability is cut as the barrier cuts storm effects.</summary>
    private float OnGetTemporalStability_BarrierBoost(float stability, double x, double y, double z)
    {
        var pos = new Vec3d(x, y, z);
        float multiplier = 1f;
        // Starting at 1 and taking the minimum means the result is unchanged with no barriers, and
        // the strongest barrier wins.
        foreach (ProtectiveBarrier barrier in ProtectiveBarrier.ActiveBarriers) multiplier = Math.Min(multiplier, barrier.GetStormEffectMultiplier(pos));
        // Instability is scaled by the multiplier: stability 0.4 with multiplier 0.25 gives 1 -
        // 0.6 × 0.25 = 0.85. Max keeps the result from falling below the input.
        return Math.Max(stability, 1f - (1f - stability) * multiplier);
    }

    /// <summary>Placing a lantern may complete a ritual chamber around the player.</summary>
    private void OnDidPlaceBlock_RitualAutoDetect(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel, ItemStack withItemStack)
    {
        // Any item whose code path contains "lantern" triggers the probe.
        if (withItemStack?.Collectible?.Code?.Path.Contains("lantern") == true) ProbeRitualSite(byPlayer);
    }

    /// <summary>
    /// A madness chamber with its copper lantern line around the player starts the ritual when it is
    /// evening and the ley line is off cooldown; otherwise the site is a near miss the watcher keeps.
    /// </summary>
    private void ProbeRitualSite(IServerPlayer player)
    {
        RitualDefinition def = Rituals.Get("madness-consecration");
        BlockPos pos = player?.Entity?.Pos?.AsBlockPos;
        if (def == null || pos == null || SiteWatcher == null || ActionHosts == null) return;
        // A ritual already running near the player blocks a second start.
        if (RitualSiteWatcher.IsRitualActiveNear(pos, ActionHosts)) return;
        var chamber = WorldRegionProbe.ProbeChamber(sapi.World, pos, 1000, 10, 3, 1);
        // A bad chamber or no copper lantern line ends the probe silently, without a near miss.
        if (chamber.FailureReason != ChamberFailureReason.None || WorldRegionProbe.FindLanternLine(sapi.World, chamber.InteriorCells, "copper") == null) return;

        // Both reasons can be set at once.
        var reasons = NearMissReason.None;
        if (!SiteWatcher.IsEvening()) reasons |= NearMissReason.NotEvening;
        if (SiteWatcher.IsLeyLineOnCooldown(pos, Config)) reasons |= NearMissReason.LeyLineCooldown;
        if (reasons != NearMissReason.None)
        {
            // A near miss is registered for the watcher and no ritual starts.
            SiteWatcher.Register(pos, player.PlayerUID, def, reasons);
            Diag_NearMissRegistrations++;
            return;
        }
        // The host is kept only if Begin succeeds; otherwise it is disposed.
        var host = new MadnessConsecrationHost(sapi, pos, player.PlayerUID, def);
        if (host.Begin()) ActionHosts.Add(host);
        else host.Dispose();
    }

    // ---- Patch events feeding the clue probes ----

    private void HandleAnvilCraftComplete(IServerPlayer player, ItemStack stack) => ProbeManager?.OnCraftingComplete(player, stack, "anvil");
    /// <summary>
    /// The source tag ("anvil" or "knapping") lets the probes tell craft kinds apart.
    /// </summary>
    private void HandleKnappingCraftComplete(IServerPlayer player, ItemStack stack) => ProbeManager?.OnCraftingComplete(player, stack, "knapping");
    private void HandleClothingCrafted(IServerPlayer player, ItemStack stack) => ProbeManager?.OnClothingCrafted(player, stack);
    private void HandlePlayerItemDropped(IServerPlayer player, ItemStack stack, Entity dropped) => ProbeManager?.OnItemDropped(player, stack, dropped);
    private void HandleDoorToggled(IServerPlayer player, BlockPos pos) => ProbeManager?.OnDoorToggle(player, pos);
    private void HandleDrinkCompleted(IServerPlayer player, string liquidCode) => ProbeManager?.OnLiquidDrinkComplete(player, liquidCode);
    private void HandlePickupFailed(IServerPlayer player, ItemStack stack) => ProbeManager?.OnItemPickupFailed(player, stack);
    private void HandleBedSleep(IServerPlayer player, BlockPos bedPos) => ProbeManager?.OnBedSleep(player, bedPos);
    private void HandleFishCaught(IServerPlayer player, Entity fish, bool isRealFish) => ProbeManager?.OnFishCaught(player, fish, isRealFish);
    private void HandlePlayerDamageSurvived(IServerPlayer player, float damage, DamageSource source, float healthAfter, float maxHealth)
        => ProbeManager?.OnDamageTaken(player, damage, source, healthAfter, maxHealth);

    /// <summary>Every online player is told of the flash; the probes judge the distance.</summary>
    private void HandleGreenFlashFired(double x, double z)
    {
        // Non-server players are filtered out; with no probe manager the loop does nothing.
        foreach (IServerPlayer player in sapi.World.AllOnlinePlayers.OfType<IServerPlayer>()) ProbeManager?.OnGreenFlashFired(player, x, z);
    }
}
