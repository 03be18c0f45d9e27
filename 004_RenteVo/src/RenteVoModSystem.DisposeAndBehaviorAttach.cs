/*
 * Shuts the mod down and grafts extra behaviors onto the vanilla chiseled block. Dispose runs one
 * long fixed sequence: memory schedulers, snapshot providers, event handlers, static compat and
 * ship patch installers, client guides, caches, and last the leyline and astral objects. Most
 * instance fields are disposed with ?. and then set to null, so a second Dispose skips them. Each
 * Attach method resolves game:chiseledblock, returns early if a behavior with the same name (or of
 * the same type) is already present, and otherwise assigns a copied array with the new entry at
 * the end. The methods all edit the same Block object, so each call sees the arrays left by
 * earlier calls, and repeat calls add nothing.
 */
using System;
using RenteVo.Shipwright.Fixtures;
using RenteVo.Totem;
using RenteVo.Totem.Altar;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo;

public partial class RenteVoModSystem : ModSystem
{
    /// <summary>
    /// Tears down every patch, handler, dialog, renderer and cache the mod
    /// installed, in a fixed order.
    /// </summary>
    public override void Dispose()
    {
        // The base ModSystem teardown runs before any of the mod's own cleanup below.
        base.Dispose();
        // This is a static-level teardown reached through the type, so it runs whether or not any
        // instance field of this system was set.
        RenteVo.Anchor.AnchorSubsystem.DisposeStatic();
        // Dispose-then-null: with the field cleared, a repeated Dispose call finds null and the ?.
        // operator skips the second disposal.
        ServerMemoryScheduler?.Dispose();
        ServerMemoryScheduler = null;
        ClientMemoryScheduler?.Dispose();
        ClientMemoryScheduler = null;
        // Unregister both side-aware snapshot providers.
        RenteVo.Diagnostics.MemorySnapshotProviders.UnregisterServerSide();
        RenteVo.Diagnostics.MemorySnapshotProviders.UnregisterClientSide();
        // PopOffHandler is disposed before the sanctified-ship lifecycle, and its field is cleared
        // only after both disposals.
        PopOffHandler?.Dispose();
        SanctifiedShipLifecycleInstance?.Dispose();
        PopOffHandler = null;
        // Installer Uninstall calls are static and run unconditionally, with no check here of
        // which side (server or client) this Dispose runs on.
        global::RenteVo.Compat.ChiselPacketDirtyInstaller.Uninstall();
        global::RenteVo.Compat.RAAllowableChiselInstaller.Uninstall();
        global::RenteVo.Compat.IdolGlowInstaller.Uninstall();
        global::RenteVo.Compat.MicroBlockGhostModeInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.AwakenedOarCarveHideInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.AwakenedSailMastHideInstaller.Uninstall();
        global::RenteVo.Compat.EscapeMenuConfigButtonInstaller.Uninstall();
        // The config dialog is disposed after the escape-menu button installer has come off.
        ConfigDialogInstance?.Dispose();
        ConfigDialogInstance = null;
        grimoireDialog?.Dispose();
        grimoireDialog = null;
        // The grimoire VTML hook is uninstalled only after the grimoire dialog instance has been
        // disposed and dropped.
        Gui.GrimoireVtml.Uninstall();
        global::RenteVo.Compat.TranslocatorTeleportInstaller.Uninstall();
        // Each clue and event handler follows the same dispose-then-null pair, so any of them left
        // null at startup is skipped.
        translocatorClueHandler?.Dispose();
        translocatorClueHandler = null;
        lightningClueHandler?.Dispose();
        lightningClueHandler = null;
        stormSurvivalHandler?.Dispose();
        stormSurvivalHandler = null;
        playerDeathHandler?.Dispose();
        playerDeathHandler = null;
        global::RenteVo.Compat.FallDamageInstaller.Uninstall();
        global::RenteVo.Compat.WoodMiningSpeedInstaller.Uninstall();
        global::RenteVo.Compat.MeleeHitInstaller.Uninstall();
        global::RenteVo.Compat.BowShotInstaller.Uninstall();
        global::RenteVo.Compat.CraftingCompleteInstaller.Uninstall();
        global::RenteVo.Compat.DamageSurvivedInstaller.Uninstall();
        global::RenteVo.Compat.ShipwrightClueEventPatchesInstaller.Uninstall();
        global::RenteVo.Systems.HarvestedTrophyBridge.Uninstall();
        global::RenteVo.Compat.HandDrinkProbeBridgeInstaller.Uninstall();
        // ChiselSuite compat comes off before the chisel-modes null-guard.
        global::RenteVo.Compat.ChiselSuiteCompatInstaller.Uninstall();
        global::RenteVo.Compat.ChiselToolModesNullGuardInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ControlledPhysicsPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.CollisionTesterPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ChunkDbReadSerializeInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.CuboiddPushOutPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.EntityPosLagPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ServerReachCheckPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.HullImmutabilityPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipFullPositionConsumerPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipPitKilnAreaLoadedPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipGroundStorageCreateStoragePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBeTransientClimatePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipSignPlacementPatchInstaller.Uninstall();
        // Installers with separate server and client entry points have both halves called back to
        // back, because this method does not branch on side.
        global::RenteVo.Shipwright.Patches.ShipSuggestedHVOrientationPatchInstaller.UninstallServer();
        global::RenteVo.Shipwright.Patches.ShipSuggestedHVOrientationPatchInstaller.UninstallClient();
        global::RenteVo.Shipwright.Patches.ShipChestPlacementPatchInstaller.UninstallServer();
        global::RenteVo.Shipwright.Patches.ShipChestPlacementPatchInstaller.UninstallClient();
        global::RenteVo.Shipwright.Patches.ShipBedSeatPositionPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipSeatableUpdatePassengerSafetyPatch.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBedRespawnPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipRotateablePlaceablePatchInstaller.UninstallServer();
        global::RenteVo.Shipwright.Patches.ShipRotateablePlaceablePatchInstaller.UninstallClient();
        global::RenteVo.Shipwright.Patches.ShipInlinePlacementPatchInstaller.UninstallServer();
        global::RenteVo.Shipwright.Patches.ShipInlinePlacementPatchInstaller.UninstallClient();
        global::RenteVo.Shipwright.Patches.ShipWateringCanRefillPatchInstaller.UninstallServer();
        global::RenteVo.Shipwright.Patches.ShipWateringCanRefillPatchInstaller.UninstallClient();
        global::RenteVo.Shipwright.Patches.ShipGroundCheckPatchInstaller.UninstallServer();
        global::RenteVo.Shipwright.Patches.ShipGroundCheckPatchInstaller.UninstallClient();
        // Light propagation comes off before the dim-aware illumination patch.
        global::RenteVo.Shipwright.Patches.ShipBlockLightPropagationPatchesInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipIsDirectlyIlluminatedDimAwarePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipMiniDimRelightBoundsExpansionPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipPlaceBlockLightDiagnosticPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipMicroBlockAbsorptionDiagnosticPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipMiniDimRelightBroadcastFixPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBlockLightCellWriteDiagnosticPatchInstaller.Uninstall();
        // The mini-dimension sunlight init system is torn down through a static Uninstall, the
        // same way as the patch installers around it.
        RenteVo.Shipwright.Systems.ShipMiniDimSunlightInitSystem.Uninstall();
        global::RenteVo.Idol.ChiseledBlockPhantomSweep.Uninstall();
        // The block-accessor overload installer comes off in two steps: only the client half here,
        // and its general Uninstall further down after the trap-door audio patch.
        global::RenteVo.Shipwright.Patches.ShipBlockAccessorOverloadPatchInstaller.UninstallClient();
        global::RenteVo.Shipwright.Patches.ShipPerishRatePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipFirepitInvPacketDimFixPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipSendBlockEntityPacketChokepointInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipPerishDebugLogPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipFirepitPacketDebugLogPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipFirepitCookwareDebugLogPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipFirepitSlotOpDebugLogPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipFirepitInventoryBindDebugLogPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipFirepitDeepChainDebugLogPatchInstaller.Uninstall();
        // Flush the diagnostic file logs once the firepit trace patches are off.
        global::RenteVo.Shipwright.Util.DiagFileLog.FlushAll();
        global::RenteVo.Shipwright.Patches.ShipCokeOvenPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.BlockInteractionTracePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipPacketReceiptTracePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBeInteractOutcomeTracePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBlockOverrideOutcomeTracePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipHandleBlockInteractDimAwarePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBlockEntityPacketDimPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBlockGroundStorageOverrideDimAwarePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.EntityItemRideShipPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipPassivePhysicsCollisionPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipItemPrePhysicsTransportPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipItemRenderSpinDampenerPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.EntityChunkyShipDiePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipSpawnItemEntityRedirectPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipDoorStateChangeTracePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipTrapDoorAudioPatchInstaller.Uninstall();
        // The cross-dimension block-accessor widen comes off after the trap-door audio patch.
        global::RenteVo.Shipwright.Patches.ShipBlockAccessorOverloadPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBeehiveClimatePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBurningWeatherPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipFarmlandClimatePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipFarmlandTickFixPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipPlantBeClimatePatchInstaller.Uninstall();
        // Unsubscribing chunk events needs the server API, so it is skipped when sapi is null; the
        // StopAndClose call below runs either way.
        if (sapi != null)
            global::RenteVo.Shipwright.Util.ShipLifecycleLog.UnsubscribeChunkEvents(sapi);
        // The lifecycle log closes after the shipwright patches above have peeled.
        global::RenteVo.Shipwright.Util.ShipLifecycleLog.StopAndClose();
        global::RenteVo.Shipwright.Patches.RayTraceForSelectionPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.SelectionOutlinePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipRenderAnchorSubBlockPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.MiniDimStaleMeshDrawFixInstaller.Uninstall();
        // The render frame clock is static state, so it is cleared explicitly alongside the
        // render-side patches rather than dropped with this instance.
        global::RenteVo.Shipwright.Util.ShipRenderFrameClock.Clear();
        global::RenteVo.Shipwright.Patches.ChunkyShipInterpolatorCatchupPatch.Uninstall();
        global::RenteVo.Shipwright.Patches.EntityShapeRendererShipOffsetPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipAudioAnchorPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipParticleAnchorPatchInstaller.Uninstall();
        // Clear the ship index after the heightmap particle patch is off.
        global::RenteVo.Shipwright.Patches.ShipWeatherParticleHeightmapPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipwrightProximity.ClearShipIndex();
        global::RenteVo.Shipwright.Patches.ShipAnimationAnchorPatchInstaller.Uninstall();
        // The five renderer-anchor installers, E1 through E5, are separate types and each is
        // uninstalled on its own.
        global::RenteVo.Shipwright.Patches.ShipBeRendererAnchorE1Installer.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBeRendererAnchorE2Installer.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBeRendererAnchorE3Installer.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBeRendererAnchorE4Installer.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBeRendererAnchorE5Installer.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipMechBlockRendererAnchorInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipMechSubclassPrefixInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipWindmillWindReadPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipWaterWheelMiniDimPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipMiniDimSoundAnchorInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBucketFillFromBlockPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipChiselDisplacesLiquidsPatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipLiquidFlowGateInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipSpillAttemptTracePatchInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipHelveHammerAnvilLookupInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipMechRegistrationProbeInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipCameraCompensationInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipBeRendererSubBlockTranslateInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipDialogRangeAnchorPatchInstaller.Uninstall();
        // Door collision has distinct server and client installer types, and both are called
        // regardless of side.
        global::RenteVo.Shipwright.Patches.ShipDoorCollisionPatchServerInstaller.Uninstall();
        global::RenteVo.Shipwright.Patches.ShipDoorCollisionPatchClientInstaller.Uninstall();
        // Ship diagnostics are unbound only after all ship patches above are off.
        global::RenteVo.Shipwright.Util.ShipDiagnostics.Unbind();
        global::RenteVo.Shipwright.Patches.ShipBlockColorTintPatchInstaller.Uninstall();
        // Damage, depth, ruin and mob-drop handlers are disposed and nulled one by one, each
        // guarded by ?. in case it was never created.
        barkskinDamageHandler?.Dispose();
        barkskinDamageHandler = null;
        fallDamageHandler?.Dispose();
        fallDamageHandler = null;
        depthMilestoneHandler?.Dispose();
        depthMilestoneHandler = null;
        ruinProximityHandler?.Dispose();
        ruinProximityHandler = null;
        mobDropHandler?.Dispose();
        mobDropHandler = null;
        global::RenteVo.Compat.GearRenderPatchInstaller.Uninstall();
        global::RenteVo.Compat.DrifterBarrierInstaller.Uninstall();
        global::RenteVo.Compat.WaypointIconReloadHeal.Uninstall();
        fossilClueHandler?.Dispose();
        fossilClueHandler = null;
        global::RenteVo.Compat.HotbarScrollInterceptInstaller.Uninstall();
        // The chisel guide, footprint guide and placement preview are disposed and nulled the same
        // way.
        ChiselGuide?.Dispose();
        ChiselGuide = null;
        FootprintGuide?.Dispose();
        FootprintGuide = null;
        PlacementPreview?.Dispose();
        PlacementPreview = null;
        // The client multiblock registry and the idol templates are cleared in place rather than
        // replaced, so the IdolTemplates object itself stays referenced but empty.
        global::RenteVo.Idol.ClientMultiblockMemberRegistry.Clear();
        IdolTemplates.Clear();
        // These fields are only dropped, with no Dispose call made on them here.
        RitualTicks = null;
        RitualNet = null;
        global::RenteVo.Shipwright.Util.ShipFluidRestoreQueue.Uninstall();
        JourneyManager = null;
        JourneyCache = null;
        TotemMasteryCache = null;
        // Clearing ActionHosts before nulling it empties the collection for any other code still
        // holding the same instance.
        ActionHosts?.Clear();
        ActionHosts = null;
        SiteWatcher?.Dispose();
        SiteWatcher = null;
        ZoneNotifier?.Dispose();
        ZoneNotifier = null;
        PassiveNotifier?.Dispose();
        PassiveNotifier = null;
        AltarBarrier?.Dispose();
        AltarBarrier = null;
        // The stability lookup runs inside try/catch, so an exception here cannot stop the rest of
        // the teardown below.
        try
        {
            // If sapi or its ModLoader is null, the ?. chain yields null and the unsubscribe below
            // is skipped.
            SystemTemporalStability? stability = sapi?.ModLoader?.GetModSystem<SystemTemporalStability>(true);
            if (stability is not null)
            {
                // Removing a delegate that is not subscribed is a no-op in C#, so this line is
                // harmless when the boost was never added.
                stability.OnGetTemporalStability -= OnGetTemporalStability_BarrierBoost;
            }
        }
        catch
        {
            // Teardown goes on even if the stability system is already gone.
        }
        // ActiveBarriers is reached through the type name, so it is static and outlives this
        // instance; clearing it keeps barriers from this session out of the next.
        ProtectiveBarrier.ActiveBarriers.Clear();
        LeylineArcLightningSys?.Dispose();
        LeylineArcLightningSys = null;
        leylineFogVfx?.Dispose();
        leylineFogVfx = null;
        leylineAuroraVfx?.Dispose();
        leylineAuroraVfx = null;
        // The private sky field is disposed; the ConstellationSky property is only set to null,
        // with no Dispose call on it.
        constellationSky?.Dispose();
        constellationSky = null;
        ConstellationSky = null;
        // WitnessStore and AnswerDeliverer are only nulled; the disposals that follow go through
        // the lowercase astral fields.
        WitnessStore = null;
        AnswerDeliverer = null;
        astralAnswerDeliverer?.Dispose();
        astralAnswerDeliverer = null;
        astralWitnessStore?.Dispose();
        astralWitnessStore = null;
        WitnessCache?.Dispose();
        WitnessCache = null;
        astralTriggerHost?.Dispose();
        astralTriggerHost = null;
        PendingAnswers?.Dispose();
        PendingAnswers = null;
        astralGuideVfx?.Dispose();
        astralGuideVfx = null;
        cloudMelter?.Dispose();
        cloudMelter = null;
        // shipMapHeal is only dropped, with no Dispose call.
        shipMapHeal = null;
        astralWitnessFx?.Dispose();
        astralWitnessFx = null;
        AstralProbe?.Dispose();
        AstralProbe = null;
        WitnessProbe?.Dispose();
        WitnessProbe = null;
        AstralLore?.Dispose();
        AstralLore = null;
    }

    /// <summary>
    /// Attach the IdolTier block-entity behavior to <c>game:chiseledblock</c>,
    /// once; warns when the block can't be resolved.
    /// </summary>
    private void AttachIdolTierBehaviorToChiseledBlock(ICoreAPI api)
    {
        // A null lookup is the one case in this method that warns; every later exit is a debug
        // skip or a successful attach.
        Block? chiseled = api.World.GetBlock(new AssetLocation("game:chiseledblock"));
        if (chiseled is null)
        {
            Mod.Logger.Warning(
                $"[{"RenteVo"}] AssetsFinalize: could not resolve game:chiseledblock. " +
                $"Idol v3 pop-off state will fall back to legacy BlockName stamping."
            );
            return;
        }

        // The behavior array itself can be null, and null slots inside it are skipped by the match
        // below.
        BlockEntityBehaviorType[]? existing = chiseled.BlockEntityBehaviors;
        if (existing is not null)
        {
            foreach (BlockEntityBehaviorType b in existing)
            {
                // The match is ordinal and case-sensitive, so an entry named "idoltier" would not
                // count as present and a second "IdolTier" would be appended.
                if (b is not null && string.Equals(b.Name, "IdolTier", StringComparison.Ordinal))
                {
                    Mod.Logger.Debug(
                        $"[{"RenteVo"}] game:chiseledblock already has IdolTier behavior attached; skipping."
                    );
                    return;
                }
            }
        }

        // Both branches give the existing length plus one: null or empty gives 1 slot, and 3
        // existing behaviors give 4.
        BlockEntityBehaviorType[] widened = (existing?.Length ?? 0) == 0
            ? new BlockEntityBehaviorType[1]
            : new BlockEntityBehaviorType[existing!.Length + 1];
        // Array.Copy keeps the existing behaviors in their original order, so the new entry always
        // lands in the last slot, via ^1.
        if (existing is not null) System.Array.Copy(existing, widened, existing.Length);
        // The descriptor carries only a name; properties is null, so the behavior receives no JSON
        // configuration from here.
        widened[^1] = new BlockEntityBehaviorType
        {
            Name = "IdolTier",
            properties = null,
        };

        // A new array is assigned instead of resizing in place, so code still holding the old
        // array reference keeps seeing the old contents.
        chiseled.BlockEntityBehaviors = widened;

        // The count logged is the widened length, for example "now 4 BE behaviors" when 3 were
        // present.
        Mod.Logger.Notification(
            $"[{"RenteVo"}] Attached IdolTier behavior " +
            $"to game:chiseledblock (now {widened.Length} BE behaviors)."
        );
    }

    /// <summary>
    /// Follows the same resolve, check, widen and assign steps for ShipwrightIdolCharge, but stays
    /// silent when the block is missing or the name is already present; only a successful attach is
    /// logged.
    /// </summary>
    private void AttachShipwrightIdolChargeBehaviorToChiseledBlock(ICoreAPI api)
    {
        Block? chiseled = api.World.GetBlock(new AssetLocation("game:chiseledblock"));
        if (chiseled is null)
        {
            return;
        }

        BlockEntityBehaviorType[]? existing = chiseled.BlockEntityBehaviors;
        if (existing is not null)
        {
            foreach (BlockEntityBehaviorType b in existing)
            {
                if (b is not null && string.Equals(b.Name, "ShipwrightIdolCharge", StringComparison.Ordinal))
                {
                    return;
                }
            }
        }

        BlockEntityBehaviorType[] widened = (existing?.Length ?? 0) == 0
            ? new BlockEntityBehaviorType[1]
            : new BlockEntityBehaviorType[existing!.Length + 1];
        if (existing is not null) System.Array.Copy(existing, widened, existing.Length);
        widened[^1] = new BlockEntityBehaviorType
        {
            Name = "ShipwrightIdolCharge",
            properties = null,
        };

        chiseled.BlockEntityBehaviors = widened;

        Mod.Logger.Notification(
            $"[{"RenteVo"}] Attached ShipwrightIdolCharge " +
            $"behavior to game:chiseledblock (now {widened.Length} BE behaviors)."
        );
    }

    /// <summary>
    /// Attach the MultiblockSubcomponent block-entity behavior to
    /// <c>game:chiseledblock</c>, once.
    /// </summary>
    private void AttachMultiblockSubcomponentBehaviorToChiseledBlock(ICoreAPI api)
    {
        // An unresolved block returns with no log at all here, unlike the IdolTier method, which
        // warns.
        Block? chiseled = api.World.GetBlock(new AssetLocation("game:chiseledblock"));
        if (chiseled is null)
        {
            return;
        }

        BlockEntityBehaviorType[]? existing = chiseled.BlockEntityBehaviors;
        if (existing is not null)
        {
            foreach (BlockEntityBehaviorType b in existing)
            {
                if (b is not null && string.Equals(b.Name, "MultiblockSubcomponent", StringComparison.Ordinal))
                {
                    Mod.Logger.Debug(
                        $"[{"RenteVo"}] game:chiseledblock already has " +
                        $"MultiblockSubcomponent behavior; skipping."
                    );
                    return;
                }
            }
        }

        // The same sizing as the other methods applies: existing length plus one, with the new
        // entry appended last.
        BlockEntityBehaviorType[] widened = (existing?.Length ?? 0) == 0
            ? new BlockEntityBehaviorType[1]
            : new BlockEntityBehaviorType[existing!.Length + 1];
        if (existing is not null) System.Array.Copy(existing, widened, existing.Length);
        widened[^1] = new BlockEntityBehaviorType
        {
            Name = "MultiblockSubcomponent",
            properties = null,
        };

        chiseled.BlockEntityBehaviors = widened;

        Mod.Logger.Notification(
            $"[{"RenteVo"}] Attached MultiblockSubcomponent " +
            $"behavior to game:chiseledblock (now {widened.Length} BE behaviors)."
        );
    }

    /// <summary>
    /// Attach the DormantMultiblockMember block-entity behavior to
    /// <c>game:chiseledblock</c>, once.
    /// </summary>
    private void AttachDormantMultiblockMemberBehaviorToChiseledBlock(ICoreAPI api)
    {
        // The duplicate check is by exact ordinal name, so calling this method again after a
        // successful attach only logs a debug skip.
        Block? chiseled = api.World.GetBlock(new AssetLocation("game:chiseledblock"));
        if (chiseled is null)
        {
            return;
        }

        BlockEntityBehaviorType[]? existing = chiseled.BlockEntityBehaviors;
        if (existing is not null)
        {
            foreach (BlockEntityBehaviorType b in existing)
            {
                if (b is not null && string.Equals(b.Name, "DormantMultiblockMember", StringComparison.Ordinal))
                {
                    Mod.Logger.Debug(
                        $"[{"RenteVo"}] game:chiseledblock already has " +
                        $"DormantMultiblockMember behavior; skipping."
                    );
                    return;
                }
            }
        }

        // The array grows by exactly one slot per successful call; for example, 5 BE behaviors
        // become 6.
        BlockEntityBehaviorType[] widened = (existing?.Length ?? 0) == 0
            ? new BlockEntityBehaviorType[1]
            : new BlockEntityBehaviorType[existing!.Length + 1];
        if (existing is not null) System.Array.Copy(existing, widened, existing.Length);
        widened[^1] = new BlockEntityBehaviorType
        {
            Name = "DormantMultiblockMember",
            properties = null,
        };

        chiseled.BlockEntityBehaviors = widened;

        Mod.Logger.Notification(
            $"[{"RenteVo"}] Attached DormantMultiblockMember " +
            $"behavior to game:chiseledblock (now {widened.Length} BE behaviors)."
        );
    }

    /// <summary>
    /// Attach a <c>BehaviorDormantMultiblock</c> block behavior to
    /// <c>game:chiseledblock</c>, once, initialized with empty properties.
    /// </summary>
    private void AttachDormantMultiblockBreakBehaviorToChiseledBlock(ICoreAPI api)
    {
        Block? chiseled = api.World.GetBlock(new AssetLocation("game:chiseledblock"));
        if (chiseled is null)
        {
            return;
        }

        // This edits block behaviors, which are live objects, rather than block-entity descriptors
        // that carry only a name.
        BlockBehavior[]? existing = chiseled.BlockBehaviors;
        if (existing is not null)
        {
            foreach (BlockBehavior b in existing)
            {
                // The check is by runtime type, so a subclass instance also counts as present, and
                // null slots fail the type test and are skipped.
                if (b is Shipwright.Fixtures.BehaviorDormantMultiblock)
                {
                    Mod.Logger.Debug(
                        $"[{"RenteVo"}] game:chiseledblock already has " +
                        $"BehaviorDormantMultiblock; skipping."
                    );
                    return;
                }
            }
        }

        // The behavior is constructed for this block and initialized with an empty JSON object
        // before it is inserted into the array.
        Shipwright.Fixtures.BehaviorDormantMultiblock newBehavior = new Shipwright.Fixtures.BehaviorDormantMultiblock(chiseled);
        newBehavior.Initialize(new JsonObject(new Newtonsoft.Json.Linq.JObject()));

        // Sizing matches the other methods: 2 existing block behaviors give a 3-slot array, with
        // the new one placed last.
        BlockBehavior[] widened = (existing?.Length ?? 0) == 0
            ? new BlockBehavior[1]
            : new BlockBehavior[existing!.Length + 1];
        if (existing is not null) System.Array.Copy(existing, widened, existing.Length);
        widened[^1] = newBehavior;
        chiseled.BlockBehaviors = widened;

        Mod.Logger.Notification(
            $"[{"RenteVo"}] Attached BehaviorDormantMultiblock to " +
            $"game:chiseledblock (now {widened.Length} block behaviors)."
        );
    }

    /// <summary>
    /// Attach the ChiseledWheelSteering block-entity behavior to
    /// <c>game:chiseledblock</c>, once.
    /// </summary>
    private void AttachChiseledWheelSteeringBehaviorToChiseledBlock(ICoreAPI api)
    {
        // An unresolved block returns with no log, and nothing on the block is changed.
        Block? chiseled = api.World.GetBlock(new AssetLocation("game:chiseledblock"));
        if (chiseled is null)
        {
            return;
        }

        BlockEntityBehaviorType[]? existing = chiseled.BlockEntityBehaviors;
        if (existing is not null)
        {
            foreach (BlockEntityBehaviorType b in existing)
            {
                if (b is not null && string.Equals(b.Name, "ChiseledWheelSteering", StringComparison.Ordinal))
                {
                    Mod.Logger.Debug(
                        $"[{"RenteVo"}] game:chiseledblock already has " +
                        $"ChiseledWheelSteering behavior; skipping."
                    );
                    return;
                }
            }
        }

        // Existing entries keep their order; ChiseledWheelSteering goes into the final slot.
        BlockEntityBehaviorType[] widened = (existing?.Length ?? 0) == 0
            ? new BlockEntityBehaviorType[1]
            : new BlockEntityBehaviorType[existing!.Length + 1];
        if (existing is not null) System.Array.Copy(existing, widened, existing.Length);
        widened[^1] = new BlockEntityBehaviorType
        {
            Name = "ChiseledWheelSteering",
            properties = null,
        };

        chiseled.BlockEntityBehaviors = widened;

        Mod.Logger.Notification(
            $"[{"RenteVo"}] Attached ChiseledWheelSteering " +
            $"behavior to game:chiseledblock (now {widened.Length} BE behaviors)."
        );
    }

    /// <summary>
    /// Attach the ChiseledOarRowing and ChiseledSailThrust block-entity
    /// behaviors to <c>game:chiseledblock</c>, each once.
    /// </summary>
    private void AttachChiseledOarAndSailBehaviorsToChiseledBlock(ICoreAPI api)
    {
        Block? chiseled = api.World.GetBlock(new AssetLocation("game:chiseledblock"));
        if (chiseled is null)
        {
            return;
        }

        // Each name is checked and attached on its own, so one being present does not block the
        // other.
        string[] targetNames = new[]
        {
            "ChiseledOarRowing",
            "ChiseledSailThrust",
        };

        foreach (string targetName in targetNames)
        {
            // The array is re-read on each pass, so the second name sees the array the first pass
            // assigned; for example, 2 behaviors grow to 3 after oar and to 4 after sail.
            BlockEntityBehaviorType[]? existing = chiseled.BlockEntityBehaviors;
            bool alreadyAttached = false;
            if (existing is not null)
            {
                foreach (BlockEntityBehaviorType b in existing)
                {
                    if (b is not null && string.Equals(b.Name, targetName, StringComparison.Ordinal))
                    {
                        Mod.Logger.Debug(
                            $"[{"RenteVo"}] game:chiseledblock already has " +
                            $"{targetName} behavior; skipping."
                        );
                        alreadyAttached = true;
                        break;
                    }
                }
            }
            // continue, not return, lets the sail entry still be attached when the oar entry
            // already exists.
            if (alreadyAttached) continue;

            BlockEntityBehaviorType[] widened = (existing?.Length ?? 0) == 0
                ? new BlockEntityBehaviorType[1]
                : new BlockEntityBehaviorType[existing!.Length + 1];
            if (existing is not null) System.Array.Copy(existing, widened, existing.Length);
            widened[^1] = new BlockEntityBehaviorType
            {
                Name = targetName,
                properties = null,
            };

            chiseled.BlockEntityBehaviors = widened;

            Mod.Logger.Notification(
                $"[{"RenteVo"}] Attached {targetName} behavior to " +
                $"game:chiseledblock (now {widened.Length} BE behaviors)."
            );
        }
    }

    /// <summary>
    /// Attaches the Totem block-entity behavior to game:chiseledblock once, with the same steps:
    /// silent return on an unresolved block, debug log and return on a duplicate name, otherwise a
    /// one-slot-larger array with Totem last.
    /// </summary>
    private void AttachTotemBehaviorToChiseledBlock(ICoreAPI api)
    {
        Block? chiseled = api.World.GetBlock(new AssetLocation("game:chiseledblock"));
        if (chiseled is null)
        {
            return;
        }

        BlockEntityBehaviorType[]? existing = chiseled.BlockEntityBehaviors;
        if (existing is not null)
        {
            foreach (BlockEntityBehaviorType b in existing)
            {
                if (b is not null && string.Equals(b.Name, "Totem", StringComparison.Ordinal))
                {
                    Mod.Logger.Debug(
                        $"[{"RenteVo"}] game:chiseledblock already has Totem behavior attached; skipping."
                    );
                    return;
                }
            }
        }

        // For example, 4 existing BE behaviors become 5, and Totem sits at index 4.
        BlockEntityBehaviorType[] widened = (existing?.Length ?? 0) == 0
            ? new BlockEntityBehaviorType[1]
            : new BlockEntityBehaviorType[existing!.Length + 1];
        if (existing is not null) System.Array.Copy(existing, widened, existing.Length);
        widened[^1] = new BlockEntityBehaviorType
        {
            Name = "Totem",
            properties = null,
        };

        chiseled.BlockEntityBehaviors = widened;

        Mod.Logger.Notification(
            $"[{"RenteVo"}] Attached Totem behavior " +
            $"to game:chiseledblock (now {widened.Length} BE behaviors)."
        );
    }

    /// <summary>
    /// Attach the AltarDias block-entity behavior to
    /// <c>game:chiseledblock</c>, once.
    /// </summary>
    private void AttachAltarDiasBehaviorToChiseledBlock(ICoreAPI api)
    {
        Block? chiseled = api.World.GetBlock(new AssetLocation("game:chiseledblock"));
        if (chiseled is null)
        {
            return;
        }

        BlockEntityBehaviorType[]? existing = chiseled.BlockEntityBehaviors;
        if (existing is not null)
        {
            foreach (BlockEntityBehaviorType b in existing)
            {
                if (b is not null && string.Equals(b.Name, "AltarDias", StringComparison.Ordinal))
                {
                    Mod.Logger.Debug(
                        $"[{"RenteVo"}] game:chiseledblock already has AltarDias behavior attached; skipping."
                    );
                    return;
                }
            }
        }

        // The altar floor's star-line blocks and phosphorite clicks ride on the same chiseled block.
        BlockEntityBehaviorType[] widened = new BlockEntityBehaviorType[(existing?.Length ?? 0) + 2];
        // Only the AltarDias name is checked above, so the presence of AltarDias alone decides
        // whether AltarStarLine and the phosphorite behavior are added.
        if (existing is not null) System.Array.Copy(existing, widened, existing.Length);
        widened[^2] = new BlockEntityBehaviorType { Name = "AltarStarLine", properties = null };
        widened[^1] = new BlockEntityBehaviorType
        {
            Name = "AltarDias",
            properties = null,
        };

        chiseled.BlockEntityBehaviors = widened;
        // The collection expression builds a new array from the current block behaviors, or an
        // empty one if they are null, and puts the phosphorite deposit behavior last.
        chiseled.BlockBehaviors = [.. chiseled.BlockBehaviors ?? [], new BehaviorPhosphoriteDeposit(chiseled)];

        // The logged count covers only the BE behaviors, for example "now 6", not the block
        // behavior added alongside them.
        Mod.Logger.Notification(
            $"[{"RenteVo"}] Attached AltarDias behavior " +
            $"to game:chiseledblock (now {widened.Length} BE behaviors)."
        );
    }
}
