/*
 * Builds the mod's whole server side in one pass when the server starts, creating its services,
 * registering probes, installing patches and subscribing handlers to game, network and patch
 * events. A few objects are shared across subsystems: RitualNet carries client traffic for sync,
 * survey, idol and astral features; clueAcquisitionService backs all nine clue handlers and the
 * probe manager; and one stability gate serves three probes and the astral trigger host. Config
 * flags decide whether the lifecycle trace, memory snapshots, placeholder idol templates and the
 * firepit/perish file diagnostics are set up. Optional mod systems are looked up at runtime, and
 * when one is missing, only its dependent part is skipped.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo;

public partial class RenteVoModSystem : ModSystem
{
    // -----------------------------------------------------------------
    // Server
    // -----------------------------------------------------------------
    public override void StartServerSide(ICoreServerAPI sapi)
    {
        // The base call runs first, and the API is stored in the sapi field before any subsystem
        // below is created.
        base.StartServerSide(sapi);
        this.sapi = sapi;

        // Capture the world seed before any subsystem reads it.
        WorldSeed = sapi.World?.Seed ?? 0;

        // Wilderlands compat: no-op when the Wilderlands mod isn't loaded.
        Compat.WilderlandsCompat.ApplyIfPresent(sapi, Config);

        // The registry is given an error callback that logs the exception type and message, the
        // inner exception's type and message when there is one, and then the full exception text
        // on a new line.
        RitualTicks       = new Systems.RitualTickRegistry(
            ex => sapi.Logger.Error(
                "[RA/Tick] handler threw, isolated: "
                + ex.GetType().Name + ": " + ex.Message
                + (ex.InnerException is { } inner
                    ? " (inner: " + inner.GetType().Name + ": " + inner.Message + ")"
                    : "")
                + "\n" + ex));
        // Each server start gives ActionHosts a new, empty set, so no host entries carry over from
        // an earlier start.
        ActionHosts       = new HashSet<Systems.ILocatableRitualHost>();
        Lockouts          = new Systems.InteractionLockoutService();
        // The block-access hook is subscribed only after Lockouts has been assigned on the line
        // above.
        sapi.Event.OnTestBlockAccess += OnTestBlockAccess_LockoutCheck;
        ZoneNotifier      = new Systems.LeyLineZoneNotifier(sapi);
        // The readiness monitor receives Config as it stands at this point of startup, after the
        // Wilderlands compat step above has run.
        ShipyardReadiness = new Shipwright.ShipyardReadinessMonitor(sapi, Config);

        // AltarBarrier is built before the temporal stability barrier boost is hooked near the end
        // of startup.
        AltarBarrier = new Totem.Altar.AltarBarrier(sapi);

        // Game tick bridge: drives the ritual action loop every 50 ms.
        ritualTickListenerId = sapi.Event.RegisterGameTickListener(
            dt => RitualTicks?.RunTick(dt),
            50);

        // This network object is the hub for most of the client-facing wiring further down (sync
        // requests, surveys, chisel, scroll and oar requests, astral and idol features).
        RitualNet = new Systems.RitualNetwork();
        // This callback is set with =, so it replaces any earlier one, while the later RitualNet
        // events use += and can hold several handlers.
        RitualNet.OnSelectionReceived = (player, pkt) =>
        {
            ServeSelectionUpdateRequest(player, pkt);
        };
        // The selection callback is assigned before RegisterServerSide, so it is already in place
        // when server-side registration runs.
        RitualNet.RegisterServerSide(sapi);

        // Optional always-on lifecycle trace, started at server boot.
        if (Config.LifecycleTraceAlwaysOn)
        {
            // If the trace fails to start, the catch logs the error and startup continues, so a
            // tracing problem never stops the server side from loading.
            try
            {
                // The string returned by Start is appended to the notification line below.
                string p = Shipwright.Util.ShipLifecycleLog.Start(sapi, thresholdMs: 0, minShipId: -1, scope: "auto");
                Shipwright.Util.ShipLifecycleLog.SubscribeChunkEvents(sapi);
                Mod.Logger.Notification("[RenteVo] LifecycleTraceAlwaysOn=true; " + p);
            }
            catch (Exception ex)
            {
                Mod.Logger.Error("[RenteVo] Auto-start of lifecycle trace failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Handler registration and scheduler creation share one try. If either one throws,
        // ServerMemoryScheduler is not assigned here and only the error line is logged.
        try
        {
            Diagnostics.MemorySnapshotProviders.RegisterServerSide();
            // The "server" label, interval, top-N count and enabled flag all come straight from
            // Config. The scheduler is constructed even when MemorySnapshotEnabled is false,
            // because the flag is passed in as an argument.
            ServerMemoryScheduler = new Diagnostics.MemorySnapshotScheduler(
                sapi,
                "server",
                Config.MemorySnapshotIntervalHours,
                Config.MemorySnapshotTopN,
                Config.MemorySnapshotEnabled);
        }
        catch (Exception ex)
        {
            Mod.Logger.Error(
                "[RenteVo] Memory snapshot scheduler failed to "
                + $"start: {ex.GetType().Name}: {ex.Message}. Periodic "
                + "[RA:mem] logging will be unavailable.");
        }

        // The save-load handler is subscribed here, after the tick listener and the network are
        // set up.
        sapi.Event.SaveGameLoaded += OnSaveGameLoaded;

        // Flush state on the regular world-save cadence as well.
        sapi.Event.GameWorldSave += OnGameWorldSave;

        // ProbeManager receives ClueProgression and ScrollClues as they stand at this moment. The
        // clue acquisition service is attached to it later, after all probes are registered.
        ProbeManager     = new Systems.Probes.ClueProbeManager(sapi, Config, ClueProgression, ScrollClues);
        JourneyManager   = new Systems.SpiritJourneyManager(sapi, Config);
        // Shared clue-probe stability gate.
        var stabilityGate = new Systems.Probes.StabilityClueGate(sapi, Config);
        // Probes are registered one at a time. Some take only Config, and others also take sapi,
        // the shared gate or the clue stores.
        ProbeManager.RegisterProbe(new Systems.Probes.StabilityDecayProbe(Config, stabilityGate));
        ProbeManager.RegisterProbe(new Systems.Probes.DeepDwellProbe(Config));
        ProbeManager.RegisterProbe(new Systems.Probes.DeepMiningProbe(Config));
        ProbeManager.RegisterProbe(new Systems.Probes.DrifterLootProbe(Config));
        ProbeManager.RegisterProbe(new Systems.Probes.RiftExposureProbe(sapi, Config, stabilityGate));
        ProbeManager.RegisterProbe(new Systems.Probes.ReadWhileEndangeredProbe(Config, stabilityGate));
        ProbeManager.RegisterProbe(new Systems.Probes.KnowledgeGateProbe(sapi, Config, ClueProgression, ScrollClues));

        // Spirit Journey probes: triggers and stage probes per core.
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.IronfangTriggerA());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.IronfangTriggerB());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.IronfangTriggerC());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.StoneshearTriggerA());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.StoneshearTriggerB());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.StoneshearTriggerC());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.TimbersawTriggerA());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.TimbersawTriggerB());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.TimbersawTriggerC());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.FletchwindTriggerA());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.FletchwindTriggerB());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.FletchwindTriggerC());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.BarkskinTriggerA());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.BarkskinTriggerB());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.BarkskinTriggerC());
        // Each of the five cores gets triggers A to C above and journey stages 0 to 4 here, which
        // makes 15 trigger probes and 25 stage probes, 40 in all.
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.IronfangJourneyStage0Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.IronfangJourneyStage1Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.IronfangJourneyStage2Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.IronfangJourneyStage3Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.IronfangJourneyStage4Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.StoneshearJourneyStage0Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.StoneshearJourneyStage1Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.StoneshearJourneyStage2Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.StoneshearJourneyStage3Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.StoneshearJourneyStage4Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.TimbersawJourneyStage0Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.TimbersawJourneyStage1Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.TimbersawJourneyStage2Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.TimbersawJourneyStage3Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.TimbersawJourneyStage4Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.FletchwindJourneyStage0Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.FletchwindJourneyStage1Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.FletchwindJourneyStage2Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.FletchwindJourneyStage3Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.FletchwindJourneyStage4Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.BarkskinJourneyStage0Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.BarkskinJourneyStage1Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.BarkskinJourneyStage2Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.BarkskinJourneyStage3Probe());
        ProbeManager.RegisterProbe(new Systems.Probes.SpiritJourney.BarkskinJourneyStage4Probe());

        // Shipwright discovery probes.
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightDiscoveryProbe("shipwright-wheel", "shipwright-ritual"));
        // The four discovery probes use one class and share the second argument
        // "shipwright-ritual". Only the first argument differs between them.
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightDiscoveryProbe("shipwright-sails", "shipwright-ritual"));
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightDiscoveryProbe("shipwright-oars",  "shipwright-ritual"));
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightDiscoveryProbe("shipwright-sanctification", "shipwright-ritual"));

        // Wheel ritual probes.
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightWheelLeftSpinProbe(Config));
        // Each of the four ritual groups (wheel, sails, oars, sanctification) registers four
        // probes. Only some take Config.
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightWheelRightSpinProbe(Config));
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightWheelSeabedDwellProbe(Config));
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightWheelDrinkAlcoholProbe());

        // Sails ritual probes.
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightSailsFlaxHarvestProbe());
        // The sails probes follow the same pattern as the wheel probes, and only the storm-wearing
        // probe takes Config.
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightSailsCraftClothingProbe());
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightSailsWearOwnInStormProbe(Config));
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightSailsMaxWindmillProbe());

        // Oars ritual probes.
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightOarsThrowWoodProbe(Config));
        // Among the oars probes, the wood-throwing and door-rhythm probes take Config, and the
        // other two take no arguments.
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightOarsDoorRhythmProbe(Config));
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightOarsSaltwaterDrinkProbe());
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightOarsDrownDamageProbe());

        // Sanctification ritual probes.
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightSanctificationPickupFailedProbe());
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightSanctificationSleepCrampedProbe());
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightSanctificationCatchFishProbe());
        // This is the last probe registration. The acquisition service is attached to ProbeManager
        // only after clueAcquisitionService is built below.
        ProbeManager.RegisterProbe(new Systems.Probes.Shipwright.ShipwrightSanctificationGreenFlashBeachProbe());

        // DidBreakBlock gets a second, tracing handler further down, so breaking one block reaches
        // both subscribers.
        sapi.Event.DidBreakBlock += OnBreakBlock;

        sapi.Event.OnEntityDeath += OnEntityDeath_PathB;

        // The priority 0.5 is passed explicitly, and the listener is filtered to bus events named
        // "onitemcollected".
        sapi.Event.RegisterEventBusListener(OnEntityItemCollected, 0.5, "onitemcollected");

        // Both log delegates write at Notification level with the same prefix, so verbose and
        // normal messages from this system look the same in the log.
        GreenFlashSys = new Systems.GreenFlashSystem(
            sapi,
            RitualNet,
            log: msg => sapi.Logger.Notification("[RenteVo] " + msg),
            logVerbose: msg => sapi.Logger.Notification("[RenteVo] " + msg));

        // The lightning system gets only a verbose logger, which also writes at Notification
        // level.
        LeylineArcLightningSys = new Systems.LeylineArcLightningSystem(
            sapi,
            logVerbose: msg => sapi.Logger.Notification("[RenteVo] " + msg));

        // Data-driven clue acquisition; the handlers below share this
        // service and its cooldown.
        clueAcquisitionService = new Systems.ClueAcquisitionService(
            sapi,
            Config,
            ScrollClues,
            ScrollUniqueness,
            ClueCooldown);
        // The service is attached after all probes are registered and before the nine clue
        // handlers share it.
        ProbeManager.SetAcquisitionService(clueAcquisitionService);
        // The mob-drop and fossil handlers each receive the same service instance, so they share
        // its cooldown.
        mobDropHandler         = new Systems.MobDropClueHandler(sapi, Config, clueAcquisitionService);
        fossilClueHandler      = new Systems.FossilClueHandler(sapi, Config, clueAcquisitionService);
        Compat.ForeignUnpatchSelfCheck.RunAndArm(sapi);

        Compat.TranslocatorTeleportInstaller.Install(sapi);

        // Four more handlers share the same service, and three more do so after the damage patches
        // further down, for nine in all.
        translocatorClueHandler = new Systems.TranslocatorClueHandler(sapi, Config, clueAcquisitionService);
        lightningClueHandler    = new Systems.LightningClueHandler   (sapi, Config, clueAcquisitionService);
        stormSurvivalHandler    = new Systems.TemporalStormSurvivalHandler    (sapi, Config, clueAcquisitionService);
        playerDeathHandler      = new Systems.PlayerDeathClueHandler  (sapi, Config, clueAcquisitionService);
        Compat.FallDamageInstaller.Install(sapi);

        // These installers get only the logger, read through the ICoreAPI interface, and not the
        // server API itself.
        Compat.WoodMiningSpeedInstaller.Install(((ICoreAPI)sapi).Logger);
        Compat.MeleeHitInstaller.Install(((ICoreAPI)sapi).Logger);
        Compat.BowShotInstaller.Install(((ICoreAPI)sapi).Logger);

        Compat.ScytheBreakProbeBridgeInstaller.Install(((ICoreAPI)sapi).Logger);
        Compat.HandDrinkProbeBridgeInstaller.Install(((ICoreAPI)sapi).Logger);

        Compat.ChiselSuiteCompatInstaller.Install(sapi);

        // The Shipwright patch installers run one after another. Some take the full API, some only
        // the logger, and some no argument.
        Shipwright.Patches.ControlledPhysicsPatchInstaller.Install();
        Shipwright.Patches.CollisionTesterPatchInstaller.Install(sapi.Logger);
        Shipwright.Patches.ChunkDbReadSerializeInstaller.Install(sapi);
        Shipwright.Patches.CuboiddPushOutPatchInstaller.Install(sapi.Logger);
        Shipwright.Patches.RayTraceForSelectionPatchInstaller.Install(sapi.Logger);
        Shipwright.Patches.BoatBlockGracePatchInstaller.Install(sapi.Logger);
        // The grace tracker's server listener is registered right after the grace patch installer
        // has run.
        Shipwright.Util.BoatBlockGraceTracker.RegisterServerListener(sapi);

        // PlayerNowPlaying collects seven handlers across startup: this tracer, the clue, idol,
        // config-access, journey and totem-mastery syncs, and the ritual-site probe.
        sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying_Tracer;

        // These tracing handlers join DidBreakBlock beside OnBreakBlock, and DidPlaceBlock beside
        // the ritual auto-detect handler added at the end.
        sapi.Event.DidBreakBlock    += OnDidBreakBlock_TracerBlockChanges;
        sapi.Event.DidPlaceBlock    += OnDidPlaceBlock_TracerBlockChanges;

        Shipwright.Patches.EntityPosLagPatchInstaller.Install(sapi);

        Shipwright.Patches.ServerReachCheckPatchInstaller.Install(sapi);
        Shipwright.Patches.HullImmutabilityPatchInstaller.Install(sapi);

        Shipwright.Util.ShipDiagnostics.BindServer(sapi);

        Shipwright.Patches.ShipDoorCollisionPatchServerInstaller.Install(sapi);

        Shipwright.Patches.ShipFullPositionConsumerPatchInstaller.Install(sapi);

        Shipwright.Patches.ShipPitKilnAreaLoadedPatchInstaller.Install(sapi);

        Shipwright.Patches.ShipGroundStorageCreateStoragePatchInstaller.Install(sapi);

        Shipwright.Patches.ShipBeTransientClimatePatchInstaller.Install(sapi);
        Shipwright.Patches.ShipWindmillWindReadPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipWaterWheelMiniDimPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipHelveHammerAnvilLookupInstaller.Install(sapi);

        Shipwright.Patches.ShipSignPlacementPatchInstaller.Install(sapi);
        // These InstallServer variants are called with no API argument.
        Shipwright.Patches.ShipSuggestedHVOrientationPatchInstaller.InstallServer();
        Shipwright.Patches.ShipChestPlacementPatchInstaller.InstallServer();
        Shipwright.Patches.ShipBedSeatPositionPatchInstaller.Install(sapi);

        Shipwright.Patches.ShipSeatableUpdatePassengerSafetyPatch.Install(sapi);

        Shipwright.Patches.ShipBedRespawnPatchInstaller.Install(sapi);

        Shipwright.Patches.ShipRotateablePlaceablePatchInstaller.InstallServer();

        Shipwright.Patches.ShipInlinePlacementPatchInstaller.InstallServer();

        Shipwright.Patches.ShipWateringCanRefillPatchInstaller.InstallServer(sapi);

        Shipwright.Patches.ShipGroundCheckPatchInstaller.InstallServer(sapi);

        // The fluid restore queue is installed before the block-light patch group that follows.
        Shipwright.Util.ShipFluidRestoreQueue.Install(sapi);

        Shipwright.Patches.ShipBlockLightPropagationPatchesInstaller.Install(sapi);
        Shipwright.Patches.ShipIsDirectlyIlluminatedDimAwarePatchInstaller.Install(sapi);
        Shipwright.Patches.ShipMiniDimRelightBoundsExpansionPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipPlaceBlockLightDiagnosticPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipMicroBlockAbsorptionDiagnosticPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipMicroBlockAlwaysAbsorbPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipMiniDimRelightBroadcastFixPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipBlockLightCellWriteDiagnosticPatchInstaller.Install(sapi);
        // Sunlight initialisation and the phantom sweep are installed among the patch installers,
        // in this fixed order.
        Shipwright.Systems.ShipMiniDimSunlightInitSystem.Install(sapi);
        Idol.ChiseledBlockPhantomSweep.Install(sapi);
        Shipwright.Patches.ShipPerishRatePatchInstaller.Install(sapi);
        Shipwright.Patches.ShipBucketFillFromBlockPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipChiselDisplacesLiquidsPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipLiquidFlowGateInstaller.Install(sapi);
        Shipwright.Patches.ShipSpillAttemptTracePatchInstaller.Install(sapi.Logger);

        // Firepit/perish file diagnostics are opt-in.
        if (Config.ShipDiagnosticFileLogs)
        {
            // The flag is read once, here during startup. When it is false, none of these six
            // installers run and only a verbose log line records that they were skipped.
            Shipwright.Patches.ShipPerishDebugLogPatchInstaller.Install(sapi);
            Shipwright.Patches.ShipFirepitPacketDebugLogPatchInstaller.Install(sapi);
            Shipwright.Patches.ShipFirepitCookwareDebugLogPatchInstaller.Install(sapi);
            Shipwright.Patches.ShipFirepitSlotOpDebugLogPatchInstaller.Install(sapi);
            Shipwright.Patches.ShipFirepitInventoryBindDebugLogPatchInstaller.Install(sapi);
            Shipwright.Patches.ShipFirepitDeepChainDebugLogPatchInstaller.Install(sapi);
        }
        else
        {
            // The verbose message names the config key to change in order to turn these
            // diagnostics on.
            Util.ModLog.Verbose(((ICoreAPI)sapi).Logger,
                "[RA:ship/diagfiles] Ship firepit/perish file diagnostics are OFF "
                + "(RitualConfig.ShipDiagnosticFileLogs=false). Set it true to reinstall "
                + "the #157/#161-#165 patch families.");
        }

        // The coke oven, trace, dim-aware, item transport and climate patch installers below run
        // regardless of the diagnostics flag.
        Shipwright.Patches.ShipCokeOvenPatchInstaller.Install(sapi);
        Shipwright.Patches.BlockInteractionTracePatchInstaller.Install(sapi.Logger);
        Shipwright.Patches.ShipPacketReceiptTracePatchInstaller.Install(sapi.Logger);
        Shipwright.Patches.ShipBeInteractOutcomeTracePatchInstaller.Install(sapi.Logger);
        Shipwright.Patches.ShipBlockOverrideOutcomeTracePatchInstaller.Install(sapi.Logger);
        Shipwright.Patches.ShipHandleBlockInteractDimAwarePatchInstaller.Install(sapi);
        Shipwright.Patches.ShipBlockEntityPacketDimPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipBlockGroundStorageOverrideDimAwarePatchInstaller.Install(sapi);
        Shipwright.Patches.EntityItemRideShipPatchInstaller.Install();
        Shipwright.Patches.ShipPassivePhysicsCollisionPatchInstaller.Install();
        Shipwright.Patches.ShipItemPrePhysicsTransportPatchInstaller.Install();
        Shipwright.Patches.EntityChunkyShipDiePatchInstaller.Install();
        Shipwright.Patches.ShipSpawnItemEntityRedirectPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipDoorStateChangeTracePatchInstaller.Install(sapi);
        Shipwright.Patches.ShipTrapDoorAudioPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipBlockAccessorOverloadPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipBeehiveClimatePatchInstaller.Install(sapi);
        Shipwright.Patches.ShipBurningWeatherPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipFarmlandClimatePatchInstaller.Install(sapi);
        Shipwright.Patches.ShipFarmlandTickFixPatchInstaller.Install(sapi);
        Shipwright.Patches.ShipPlantBeClimatePatchInstaller.Install(sapi);
        Shipwright.Patches.ShipCharcoalPitPatchInstaller.Install(sapi);

        // Crafting and interaction events that feed the shipwright probes.
        Compat.CraftingCompleteInstaller.Install();
        // These events are accessed on their types and are therefore static. Each subscription
        // holds a reference to this mod system instance through its handler.
        Compat.AnvilCheckIfFinishedPatch.OnAnvilCraftComplete += HandleAnvilCraftComplete;
        Compat.KnappingSurfaceCheckIfFinishedPatch.OnKnappingCraftComplete += HandleKnappingCraftComplete;
        // The Shipwright clue event patches and the auto-grant systems are installed between the
        // event subscriptions.
        Compat.ShipwrightClueEventPatchesInstaller.Install(sapi);
        Systems.ShipwrightRulesAutoGrant.Install(sapi);
        Systems.ShipwrightRiteAutoGrant.Install(sapi);
        Systems.ClueCompletionMaterialGrant.Install(sapi);
        // The trophy bridge receives the ProbeManager that is fully populated above.
        Systems.HarvestedTrophyBridge.Install(sapi, Config, ProbeManager);
        Compat.ClothingCraftStampPatch.OnClothingCrafted += HandleClothingCrafted;
        Compat.PlayerItemDropPatch.OnPlayerItemDropped += HandlePlayerItemDropped;
        Compat.DoorInteractPatch.OnDoorToggled += HandleDoorToggled;
        Compat.LiquidDrinkCompletePatch.OnDrinkCompleted += HandleDrinkCompleted;
        Compat.ShipwrightSanctificationEventPatchesInstaller.Install(sapi.Logger);
        Compat.ItemPickupFailedPatch.OnPickupFailed += HandlePickupFailed;
        Compat.BedMountPatch.OnBedSleep += HandleBedSleep;
        Compat.FishCatchPatch.OnFishCaught += HandleFishCaught;
        Systems.GreenFlashSystem.OnFlashFired += HandleGreenFlashFired;
        // The damage-survived patch is installed before its event gets a handler on the next line.
        Compat.DamageSurvivedInstaller.Install();
        Compat.DamageSurvivedPatch.OnPlayerDamageSurvived += HandlePlayerDamageSurvived;

        // The aura registry is looked up at runtime and passed straight to the Barkskin handler
        // without a null check here.
        var auraRegistry = sapi.ModLoader.GetModSystem<Totem.TotemAuraRegistry>(true);
        barkskinDamageHandler = new Totem.BarkskinDamageHandler(sapi, auraRegistry);
        // The fall, depth and ruin handlers complete the nine handlers that share
        // clueAcquisitionService.
        fallDamageHandler      = new Systems.FallDamageClueHandler(sapi, Config, clueAcquisitionService);
        depthMilestoneHandler  = new Systems.DepthMilestoneHandler(sapi, Config, clueAcquisitionService);
        ruinProximityHandler   = new Systems.RuinProximityHandler(sapi, Config, clueAcquisitionService);
        // The count of nine covers mob drops, fossils, translocator, lightning, storm, death,
        // fall, depth and ruins. It does not include the Barkskin damage handler. Each entry logs
        // its tag and chance from Config.
        Mod.Logger.Notification(
            "[RenteVo] Clue acquisition handlers wired (9 total) -- "
            + $"mob drops (tag='{Config.MobDropClueTag}', chance={Config.BlueprintDropChance}), "
            + $"fossils (tag='{Config.FossilDropClueTag}', chance={Config.FossilDropChance}), "
            + $"translocator (tag='{Config.TranslocatorDropClueTag}', chance={Config.TranslocatorDropChance}), "
            + $"lightning (tag='{Config.LightningDropClueTag}', chance={Config.LightningDropChance}), "
            + $"storm (tag='{Config.StormSurvivalDropClueTag}', chance={Config.StormSurvivalDropChance}), "
            + $"death (tag='{Config.PlayerDeathDropClueTag}', chance={Config.PlayerDeathDropChance}), "
            + $"fall (tag='{Config.FallDamageDropClueTag}', chance={Config.FallDamageDropChance}), "
            + $"depth (tag='{Config.DepthMilestoneDropClueTag}', chance={Config.DepthMilestoneDropChance}), "
            + $"ruins (tag='{Config.RuinProximityDropClueTag}', chance={Config.RuinProximityDropChance}).");

        // Client sync on join and on request.
        sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying_SendClueSync;
        // Clue, idol, journey and totem-mastery data each have two paths: a push when the player
        // joins and a reply when the client asks. Config access is pushed only on join.
        RitualNet.OnClueSyncRequested += OnClientRequestedClueSync;
        // The passive decode notifier is created between the clue and idol sync wiring.
        PassiveNotifier = new Systems.PassiveDecodeNotifier(sapi);
        sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying_SendIdolSync;
        RitualNet.OnIdolSyncRequested += OnClientRequestedIdolSync;
        sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying_SendConfigAccess;
        sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying_SendJourneySync;
        RitualNet.OnJourneySyncRequested += OnClientRequestedJourneySync;
        sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying_SendTotemMasterySync;
        RitualNet.OnTotemMasterySyncRequested += OnClientRequestedTotemMasterySync;

        // The survey services are created before their HandleRequest methods are attached to
        // RitualNet, so each request event reaches an existing instance.
        ShipyardSurvey = new Shipwright.ShipyardSurveyService(sapi, RitualNet);
        RitualNet.OnShipyardSurveyRequested += ShipyardSurvey.HandleRequest;
        ClueSurvey = new Systems.ClueSurveyService(sapi, RitualNet, ProbeManager, Config);
        RitualNet.OnClueSurveyRequested += ClueSurvey.HandleRequest;
        // The remaining client requests are routed to handler methods of this class.
        RitualNet.OnAutoChiselRequested += HandleAutoChiselRequest;
        RitualNet.OnScrollRotateRequested += HandleScrollRotateRequest;
        RitualNet.OnOarPlacementProbeRequested += HandleOarPlacementProbeRequest;
        RitualNet.OnOarPlacementDialRequested += HandleOarPlacementDial;
        RitualNet.OnSegmentPickRequested += HandleSegmentPickRequest;
        RitualNet.OnScrollReadNotified += HandleScrollReadNotified;

        // Celestial subsystem.
        Celestial.ConstellationRegistry.LoadFromAssets(sapi);
        // Constellation data from assets is loaded before the astral probe, witness store and lore
        // that are built after it.
        Celestial.ConstellationPools.LoadFromAssets(sapi);
        AstralProbe = new Celestial.AstralPocPickupProbe(sapi, RitualNet);
        // The store goes into both the private field and the public WitnessStore property, so both
        // name one instance.
        astralWitnessStore = new Celestial.AstralWitnessStore(sapi, RitualNet);
        WitnessStore = astralWitnessStore;
        Commands.AstralWitnessStoreCommands.Register(sapi, astralWitnessStore);
        WitnessProbe = new Celestial.AstralWitnessProbe(sapi);
        // Recipes are loaded after the witness probe and before ConstellationLore is created.
        Celestial.ConstellationRecipes.LoadFromAssets(sapi);
        AstralLore = new Celestial.ConstellationLore(sapi);
        astralAnswerDeliverer = new Celestial.AstralAnswerDeliverer(sapi, RitualNet);
        // As with the witness store, the deliverer is kept in both a private field and a public
        // property.
        AnswerDeliverer = astralAnswerDeliverer;
        Commands.AstralDeliverCommands.Register(sapi);
        // The trigger host receives the same stability gate that the three clue probes use.
        astralTriggerHost = new Celestial.AstralTriggerHost(sapi, RitualNet, stabilityGate);
        Commands.AstralTriggerCommands.Register(sapi, astralTriggerHost);
        // The progress commands need the witness store, the trigger host and RitualNet, so they
        // are registered only after all three exist.
        Commands.AstralProgressCommands.Register(sapi, astralWitnessStore, astralTriggerHost, RitualNet);
        Anchor.AnchorSubsystem.InitServer(sapi, RitualNet);

        // The test and debug command sets are registered one after another, and only the sky
        // commands also receive RitualNet.
        Commands.RitualTestCommands.Register(sapi);
        Commands.IdolTestCommands.Register(sapi);
        Commands.TotemTestCommands.Register(sapi);
        Commands.PentagonTestCommands.Register(sapi);
        Commands.AltarTestCommands.Register(sapi);
        Commands.SpiritJourneyTestCommands.Register(sapi);
        Commands.SkyTestCommands.Register(sapi, RitualNet);
        Commands.AstralWitnessCommands.Register(sapi);
        Commands.AstralRungsCommands.Register(sapi);
        Commands.GrimoireMaxoutCommands.Register(sapi);

        // Idol templates.
        IdolTemplates.LoadFromAssets(sapi, MOD_ID);
        // Asset templates are loaded first, then optional placeholders, then captured templates.
        // The count logged below covers all three sources.
        if (Config.RegisterPlaceholderIdolTemplates)
        {
            RegisterPlaceholderIdolTemplates(sapi);
        }
        LoadCapturedIdolTemplates(sapi);
        Mod.Logger.Notification($"[RenteVo] Idol templates loaded: {IdolTemplates.Count}");

        // The pop-off handler is created only after every template source has loaded into
        // IdolTemplates, and Start is called right after construction.
        PopOffHandler = new Idol.IdolPopOffHandler(sapi, IdolTemplates, RitualNet);
        PopOffHandler.Start();

        // If the protected zone registry is not found, the sanctification ritual is not created,
        // SanctificationRitualInstance stays unset, and a warning is logged.
        var zoneRegistry = sapi.ModLoader.GetModSystem<Systems.ProtectedZoneRegistry>(true);
        if (zoneRegistry != null)
        {
            SanctificationRitualInstance = new Shipwright.SanctificationRitual(sapi, zoneRegistry);
            SanctificationRitualInstance.Start();
        }
        else
        {
            Mod.Logger.Warning("[RenteVo] ProtectedZoneRegistry not available; Sanctification ritual subsystem NOT started.");
        }

        // The sanctified ship lifecycle is started regardless of whether the zone registry was
        // found.
        SanctifiedShipLifecycleInstance = new Shipwright.SanctifiedShipLifecycle(sapi);
        SanctifiedShipLifecycleInstance.Start();

        // The lambda reads PopOffHandler when a response arrives, so responses go to whichever
        // handler the field holds at that time.
        RitualNet.OnCommitmentResponseReceived += (player, pkt) =>
        {
            PopOffHandler.HandleCommitmentResponse(player, pkt);
        };

        // These chisel, glow and barrier installers run after the idol subsystem is set up.
        Compat.ChiselPacketDirtyInstaller.Install(sapi);
        Compat.RAAllowableChiselInstaller.Install(sapi);
        Compat.IdolGlowInstaller.Install(sapi);
        Compat.DrifterBarrierInstaller.Install(sapi);

        // The temporal stability system is optional. Without it, the barrier boost is not hooked
        // and no message is logged.
        var temporalStability = sapi.ModLoader.GetModSystem<SystemTemporalStability>(true);
        if (temporalStability != null)
        {
            temporalStability.OnGetTemporalStability += OnGetTemporalStability_BarrierBoost;
        }

        // Ritual auto-detection on block placement, the site watcher and the join-time site probe
        // are set up last.
        sapi.Event.DidPlaceBlock += OnDidPlaceBlock_RitualAutoDetect;
        SiteWatcher = new Systems.RitualSiteWatcher(sapi);
        sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying_ProbeRitualSite;

        // This notification is written only after every step above has finished.
        Mod.Logger.Notification("[RenteVo] Server-side loaded (Phase 0 -- scaffolding only).");
    }
}
