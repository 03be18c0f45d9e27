using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using HarmonyLib;
using RenteVo.Config;
using RenteVo.Totem;
using RenteVo.Totem.Altar;
using RenteVo.Idol;
using RenteVo.Shipwright;
using RenteVo.Shipwright.Fixtures;
using RenteVo.Celestial;
using RenteVo.Systems;
using RenteVo.Systems.Probes;
using RenteVo.Items;
using RenteVo.Gui;

namespace RenteVo
{
    public partial class RenteVoModSystem : ModSystem
    {
        /// <summary>
        /// Keeps at most one idol legend dialog in line with the chisel guide's view state. When
        /// the guide turns off, the legend is closed after a delay. When the guide is active, a
        /// legend for a different template is closed and a new one may open. A close scheduled
        /// earlier is cancelled whenever templates come back.
        /// </summary>
        private void OnGuideViewStateChangedForAutoOpen(ICoreClientAPI capi)
        {
            if (ChiselGuide == null) return;

            // Re-read the current ViewState fields (the one that just
            // fired has the new values).
            ChiselGuideViewState s = ChiselGuide.ViewState;

            GuiDialogIdolLegend open = null;
            foreach (GuiDialog dlg in capi.Gui.OpenedGuis)
            {
                if (dlg is GuiDialogIdolLegend legend)
                {
                    open = legend;
                    break;
                }
            }

            // A null ActiveTemplateId means the guide is off. This branch never opens a dialog,
            // even when no legend is open.
            if (s.ActiveTemplateId == null)
            {
                // Guide was turned off entirely -- schedule a delayed close
                // of the open legend so its footer stays readable for a while.
                if (open != null && _pendingLegendCloseCallback == 0L)
                {
                    // A handle of 0 means no close is scheduled. Checking it first means repeated
                    // "guide off" events cannot stack several callbacks. Only the first one
                    // schedules the close, and its delay starts from that moment.
                    _pendingLegendCloseCallback = capi.World.RegisterCallback(
                        _ => ExecuteDelayedLegendClose(capi), LEGEND_AUTO_CLOSE_DELAY_MS);
                }
                return;
            }

            // Templates are active again: drop any pending delayed close,
            // then close an open legend that belongs to a different tier.
            CancelPendingLegendClose(capi);
            if (open != null)
            {
                // The legend already shows the active template, so it stays open with no close and
                // reopen. This comparison is ordinal and case-sensitive, unlike IndexOfTier.
                if (open.TemplateId == s.ActiveTemplateId) return; // same tier, dialog already right
                // A legend for another template is closed before the checks below. If those checks
                // then fail, the player is left with no legend rather than a stale one.
                open.CloseAsAutoClose();
            }

            // Once the player has dismissed the auto-opened legend, it is not opened again for as
            // long as the view state keeps that flag.
            if (s.AutoOpenDismissed) return;
            // Auto-open only happens while a hammer is held in the off hand. Without one, the
            // guide can stay active with no legend shown.
            if (!HasHammerInOffhand(capi.World.Player)) return;

            // ActiveTemplate can still be null even when ActiveTemplateId is set, so there is a
            // separate guard here.
            IdolTemplate template = ChiselGuide.ActiveTemplate;
            if (template == null) return;

            new GuiDialogIdolLegend(capi, template, s).TryOpen();
        }

        /// <summary>
        /// Safe to call when nothing is pending. The handle is reset to 0 so that a later "off"
        /// event can schedule a fresh close.
        /// </summary>
        private void CancelPendingLegendClose(ICoreClientAPI capi)
        {
            if (_pendingLegendCloseCallback != 0L)
            {
                capi.World.UnregisterCallback(_pendingLegendCloseCallback);
                _pendingLegendCloseCallback = 0L;
            }
        }

        /// <summary>
        /// Runs when the delay is up. The handle is cleared first so that each early return still
        /// allows a later close to be scheduled.
        /// </summary>
        private void ExecuteDelayedLegendClose(ICoreClientAPI capi)
        {
            _pendingLegendCloseCallback = 0L;
            if (ChiselGuide == null) return;
            // Guard: if guide was re-engaged during the delay window, skip.
            if (ChiselGuide.ViewState.ActiveTemplateId != null) return;

            // Closes only the first legend found. At most one is expected, because the auto-open
            // path closes any other legend before opening a new one.
            foreach (GuiDialog dlg in capi.Gui.OpenedGuis)
            {
                if (dlg is GuiDialogIdolLegend legend)
                {
                    legend.CloseAsAutoClose();
                    return;
                }
            }
        }

        /// <summary>
        /// Returns false when there is no player, no entity, an empty left-hand slot, or an item
        /// that is not a hammer.
        /// </summary>
        private static bool HasHammerInOffhand(IPlayer player)
        {
            if (player == null) return false;
            ItemSlot off = player.Entity?.LeftHandItemSlot;
            CollectibleObject col = off?.Itemstack?.Collectible;
            return col != null && col.Tool == EnumTool.Hammer;
        }

        /// <summary>
        /// If the client preference is off, nothing is created. Constructing the HUD is the whole
        /// effect; the instance is not kept.
        /// </summary>
        private static void TriggerClueAdvancementGlow(ICoreClientAPI capi)
        {
            if (!ClientPrefs.EnableClueAdvancementVignette) return;
            new HudClueAdvancementGlow(capi);
        }

        /// <summary>
        /// 0-based index of <paramref name="tier"/> within the given
        /// ordered tier list, case-insensitive. Returns -1 if tierOrder
        /// is null, tier is null/empty, or tier isn't in the list.
        /// </summary>
        private static int IndexOfTier(System.Collections.Generic.IReadOnlyList<string> tierOrder, string tier)
        {
            // A tier that matches more than one entry, differing only in case, gets the lowest
            // index.
            if (tierOrder == null || string.IsNullOrEmpty(tier)) return -1;
            for (int i = 0; i < tierOrder.Count; i++)
            {
                if (string.Equals(tierOrder[i], tier, System.StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        private static void SpawnMasteryLevelupParticles(ICoreClientAPI capi)
        {
            // Levelup burst around the player's head: one wide
            // arcane-magenta sphere sitting just above eye line so the
            // player sees it clearly without it cluttering the hand region.
            IClientPlayer player = capi.World.Player;
            // Returns without spawning on the first client frames, or whenever the player entity
            // or its position is not available yet.
            if (player?.Entity?.Pos == null) return;

            // The burst is centred 1 block above the entity's feet position. The spawn box then
            // runs from 0.6 to 1.8 blocks above the feet and 0.9 blocks out on X and Z.
            Vec3d head = player.Entity.Pos.XYZ.AddCopy(0, 1.0, 0);

            // Accent sphere (magenta): 60-90 particles living 1.6 s,
            // drifting slightly upward.
            SimpleParticleProperties accent = new SimpleParticleProperties(
                60, 90,
                ColorUtil.ColorFromRgba(204, 38, 140, 255),
                head.AddCopy(-0.9, -0.4, -0.9),
                head.AddCopy( 0.9,  0.8,  0.9),
                new Vec3f(-0.25f, 0.1f, -0.25f),
                new Vec3f( 0.25f, 0.55f, 0.25f),
                1.6f, -0.03f,
                0.25f, 0.5f,
                EnumParticleModel.Quad);
            // 255 is the highest glow level, so the particles stay bright in the dark.
            accent.VertexFlags = 255;
            capi.World.SpawnParticles(accent);
        }

        /// <summary>
        /// Ley-line entry burst: four emerald wedges radiating outward
        /// from the player's head in the cardinal directions.
        /// </summary>
        private static void SpawnLeyLineEntryParticles(ICoreClientAPI capi)
        {
            // Same null guard as the levelup burst. Without a positioned player entity, none of
            // the four wedges spawns.
            IClientPlayer player = capi.World.Player;
            if (player?.Entity?.Pos == null) return;

            Vec3d head = player.Entity.Pos.XYZ.AddCopy(0, 1.0, 0);

            // Core colour: bright leyline emerald (#50C828, A=180).
            int core = ColorUtil.ColorFromRgba(80, 200, 40, 180);

            // Four cardinal wedges of 8 particles each, one per direction.
            SpawnLeyLineWedge(capi, head, core,  8,  1f,  0f);
            // The four direction pairs are +X, +Z, -X and -Z. Each is a unit vector, which keeps
            // the strip extents and speeds in blocks. A longer vector would scale both the box and
            // the velocity.
            SpawnLeyLineWedge(capi, head, core,  8,  0f,  1f);
            SpawnLeyLineWedge(capi, head, core,  8, -1f,  0f);
            SpawnLeyLineWedge(capi, head, core,  8,  0f, -1f);
        }

        /// <summary>
        /// One cardinal-wedge burst of <paramref name="count"/> particles in
        /// the direction specified by <paramref name="outwardX"/> and
        /// <paramref name="outwardZ"/> (unit-vector caller intent).
        /// Internally: computes a spawn box spanning the projected strip
        /// ahead of the player, then fans velocities outward with a lateral
        /// spread and a modest upward component.
        /// </summary>
        private static void SpawnLeyLineWedge(
            ICoreClientAPI capi,
            Vec3d basePos,
            int color,
            int count,
            float outwardX,
            float outwardZ)
        {
            // Perpendicular unit vectors for lateral spread.
            float perpX = -outwardZ;
            // This rotates the outward vector by 90 degrees in the horizontal plane. For outward
            // (1,0) the perpendicular is (0,1), and for (0,1) it is (-1,0).
            float perpZ =  outwardX;

            // Strip from 0.3 to 1.0 blocks out, spanning -0.7..+0.7 along
            // perp, hugging the eye height (-0.3 below, +0.5 above basePos).
            double outwardNear    = 0.3;
            double outwardFar     = 1.0;
            double perpNear       = -0.7;
            double perpFar        = 0.7;
            double halfVerticalDn = 0.3;
            double halfVerticalUp = 0.5;

            // Project the two strip corners into world X/Z.
            double nearX = outwardNear * outwardX + perpNear * perpX;
            double nearZ = outwardNear * outwardZ + perpNear * perpZ;
            double farX  = outwardFar  * outwardX + perpFar  * perpX;
            double farZ  = outwardFar  * outwardZ + perpFar  * perpZ;

            // Min and max are taken because for negative directions the "near" corner can have the
            // larger coordinate. For outward (-1,0), nearX is -0.3 and farX is -1.0.
            double xMin = basePos.X + System.Math.Min(nearX, farX);
            double xMax = basePos.X + System.Math.Max(nearX, farX);
            double zMin = basePos.Z + System.Math.Min(nearZ, farZ);
            double zMax = basePos.Z + System.Math.Max(nearZ, farZ);

            // Velocities: outward at 0.4 to 0.8, spread along the perp
            // axis (+/-0.2), and always rising (0.1 to 0.35).
            float velOutwardMin = 0.4f;
            float velOutwardMax = 0.8f;
            float velPerpMin    = -0.2f;
            float velPerpMax    = 0.2f;
            float velVertMin    = 0.1f;
            float velVertMax    = 0.35f;

            // Velocity bounds use the same corner trick. For outward (1,0): vX runs 0.4..0.8 and
            // vZ runs -0.2..0.2. For (0,-1): vZ runs -0.8..-0.4 and vX runs -0.2..0.2.
            float vMinX = (float)System.Math.Min(
                velOutwardMin * outwardX + velPerpMin * perpX,
                velOutwardMax * outwardX + velPerpMax * perpX);
            float vMaxX = (float)System.Math.Max(
                velOutwardMin * outwardX + velPerpMin * perpX,
                velOutwardMax * outwardX + velPerpMax * perpX);
            float vMinZ = (float)System.Math.Min(
                velOutwardMin * outwardZ + velPerpMin * perpZ,
                velOutwardMax * outwardZ + velPerpMax * perpZ);
            float vMaxZ = (float)System.Math.Max(
                velOutwardMin * outwardZ + velPerpMin * perpZ,
                velOutwardMax * outwardZ + velPerpMax * perpZ);

            // minQuantity equals maxQuantity, so each wedge spawns exactly count particles.
            SimpleParticleProperties wedge = new SimpleParticleProperties(
                count, count,
                color,
                new Vec3d(xMin, basePos.Y - halfVerticalDn, zMin),
                new Vec3d(xMax, basePos.Y + halfVerticalUp, zMax),
                new Vec3f(vMinX, velVertMin, vMinZ),
                new Vec3f(vMaxX, velVertMax, vMaxZ),
                1.3f, -0.02f,
                0.22f, 0.42f,
                EnumParticleModel.Quad);
            wedge.VertexFlags = 255;
            // Opacity drops linearly by 150 over the particle's life. Starting from alpha 180, the
            // wedges fade out without hard pops.
            wedge.OpacityEvolve = EvolvingNatFloat.create(
                EnumTransformFunction.LINEAR, -150);

            capi.World.SpawnParticles(wedge);
        }

        public static IdolPopOffHandler PopOffHandler { get; private set; }

        /// <summary>
        /// Sanctification ritual singleton.
        /// </summary>
        public static SanctificationRitual SanctificationRitualInstance { get; set; }

        /// <summary>
        /// Sanctified-ship lifecycle singleton.
        /// </summary>
        public static SanctifiedShipLifecycle SanctifiedShipLifecycleInstance { get; set; }

        public static IdolChiselGuideRenderer ChiselGuide { get; private set; }
        public static MultiblockFootprintRenderer FootprintGuide { get; private set; }

        /// <summary>
        /// Ghost-preview renderer for the Dormant Shipwright standee.
        /// </summary>
        public static DormantPlacementPreviewRenderer PlacementPreview { get; private set; }

        /// <summary>
        /// Server-side periodic memory snapshotter.
        /// </summary>
        public static RenteVo.Diagnostics.MemorySnapshotScheduler ServerMemoryScheduler { get; internal set; }

        /// <summary>
        /// Client-side periodic memory snapshotter.
        /// </summary>
        public static RenteVo.Diagnostics.MemorySnapshotScheduler ClientMemoryScheduler { get; internal set; }

        public static ClueProbeManager ProbeManager { get; private set; }
        public static SpiritJourneyManager JourneyManager { get; private set; }
        public static int WorldSeed { get; private set; }
        public static RitualTickRegistry RitualTicks { get; private set; }
        public static RitualNetwork RitualNet { get; private set; }
        public static HashSet<ILocatableRitualHost> ActionHosts { get; private set; }
        public static InteractionLockoutService Lockouts { get; private set; }
        public static LeyLineZoneNotifier ZoneNotifier { get; private set; }
        public static PassiveDecodeNotifier PassiveNotifier { get; private set; }
        public static AltarBarrier AltarBarrier { get; private set; }
        public static ClientClueStateCache ClueCache { get; private set; }
        public static ClientIdolStateCache IdolCache { get; private set; }
        public static ClientResonanceCache ResonanceCache { get; private set; }
        public static ClientShipyardSurveyCache ShipyardSurveyCache { get; private set; }
        public static ClientClueSurveyCache ClueSurveyCache { get; private set; }
        public static ClientSpiritJourneyCache JourneyCache { get; private set; }
        public static ClientTotemMasteryCache TotemMasteryCache { get; private set; }
        public static GreenFlashSystem GreenFlashSys { get; private set; }
        public static LeylineArcLightningSystem LeylineArcLightningSys { get; private set; }

        /// <summary>
        /// Constellation probes, witness store and answer delivery.
        /// </summary>
        public static AstralPocPickupProbe AstralProbe { get; private set; }
        public static AstralWitnessProbe WitnessProbe { get; private set; }
        public static IAstralWitnessStore WitnessStore { get; set; }
        public static IAstralAnswerDeliverer AnswerDeliverer { get; set; }
        public static ConstellationSkyRenderer ConstellationSky { get; set; }

        /// <summary>
        /// Client-side mirror of the server's witness store.
        /// </summary>
        public static ClientWitnessCache WitnessCache { get; private set; }

        /// <summary>
        /// Client-side accumulator for answers delivered by the server.
        /// </summary>
        public static ClientPendingAnswers PendingAnswers { get; private set; }

        /// <summary>
        /// Constellation catalog for the client.
        /// </summary>
        public static ConstellationLore AstralLore { get; private set; }

        /// <summary>
        /// Runs on both sides. Only the server loads the config, normalises it and writes it back.
        /// </summary>
        public override void StartPre(ICoreAPI api)
        {
            base.StartPre(api);

            // Runtime version guard -- warns if the game build doesn't
            // match the one we compiled against.
            Compat.VsVersion.CheckRuntimeVersion(api, "RenteVo");

            // Version banner -- one-line confirmation the loaded DLL is
            // the expected build.
            Mod.Logger.Notification(
                "[RenteVo] ===== BUILD v" + Mod.Info.Version + " (" + api.Side + ") =====");

            if (api.Side == EnumAppSide.Server)
            {
                // A missing or unreadable file falls back to defaults. Normalize runs before the
                // store, so the file on disk always holds the normalised values, and new fields
                // get written back with their defaults.
                Config = api.LoadModConfig<RitualConfig>("rentevo.json") ?? new RitualConfig();
                Config.Normalize();
                api.StoreModConfig(Config, "rentevo.json");
                // The key values are logged after normalisation, so the log shows what is actually
                // in effect.
                Mod.Logger.Notification(
                    "[RenteVo] Config loaded -- " +
                    "RitualSearchRadius=" + Config.RitualSearchRadius +
                    ", AltarChargeSeconds=" + Config.AltarChargeSeconds +
                    ", LeyLineMinIntensity=" + Config.LeyLineMinIntensity);
                // Explicit guard against a stale config: anything below 100
                // hours is almost certainly a value baked from an earlier build.
                if (Config.PassiveDecodeHours > 0f && Config.PassiveDecodeHours < 100f)
                {
                    // A value of 0 or below is not flagged here. Only the range strictly between 0
                    // and 100 triggers the warning. The config is not changed.
                    Mod.Logger.Warning(
                        "[RenteVo] PassiveDecodeHours is " + Config.PassiveDecodeHours +
                        " (expected ~648 for one in-game season). This is probably a stale " +
                        "value from an earlier build baked into rentevo.json. " +
                        "Delete the config file or set PassiveDecodeHours to 648 to fix.");
                }
            }
            // A client without a server in its process keeps the defaults.
            else Config ??= new RitualConfig();
        }

        /// <summary>
        /// Runs on both sides. The class names registered here are the codes asset JSON refers to,
        /// so renaming a string breaks every asset that uses it.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            base.Start(api);

            api.RegisterItemClass("ItemRitualScroll", typeof(ItemRitualScroll));
            api.RegisterCollectibleBehaviorClass("TotemChargeBar", typeof(CBehaviorTotemChargeBar));
            api.RegisterBlockClass("BlockRitualAltar", typeof(BlockRitualAltar));
            api.RegisterBlockEntityClass("BERitualAltar", typeof(BERitualAltar));
            api.RegisterItemClass("IdolItem", typeof(IdolItem));
            api.RegisterBlockEntityBehaviorClass("IdolTier", typeof(BEBehaviorIdolTier));
            api.RegisterBlockEntityBehaviorClass("MultiblockSubcomponent", typeof(BEBehaviorMultiblockSubcomponent));
            api.RegisterBlockEntityBehaviorClass("DormantMultiblockMember", typeof(BEBehaviorDormantMultiblockMember));
            api.RegisterBlockEntityBehaviorClass("ChiseledWheelSteering", typeof(BEBehaviorChiseledWheelSteering));
            api.RegisterBlockEntityBehaviorClass("ChiseledOarRowing", typeof(BEBehaviorChiseledOarRowing));
            api.RegisterBlockEntityBehaviorClass("ChiseledSailThrust", typeof(BEBehaviorChiseledSail));
            api.RegisterBlockEntityBehaviorClass("ShipwrightIdolCharge", typeof(BEBehaviorShipwrightIdolCharge));
            api.RegisterBlockEntityBehaviorClass("Totem", typeof(BEBehaviorTotem));
            api.RegisterBlockEntityBehaviorClass("AltarDias", typeof(BEBehaviorAltarDias));
            api.RegisterBlockEntityBehaviorClass("AltarStarLine", typeof(BEBehaviorAltarStarLine));

            // Common-side registration of the AnchorSubsystem's block classes.
            Anchor.AnchorSubsystem.InitCommon(api);
            api.RegisterBlockBehaviorClass("PhosphoriteDeposit", typeof(BehaviorPhosphoriteDeposit));
            api.RegisterBlockBehaviorClass("DormantMultiblockBreak", typeof(BehaviorDormantMultiblock));
            api.RegisterBlockClass("BlockTotemDiasVertex", typeof(BlockTotemDiasVertex));
            api.RegisterBlockEntityClass("BETotemDiasVertex", typeof(BETotemDiasVertex));
            // Shipwright: block + BE, shipyard markers, ship entity + physics.
            api.RegisterBlockClass("BlockShipyardMarker", typeof(RenteVo.Shipwright.Blocks.BlockShipyardMarker));
            api.RegisterBlockEntityClass("BlockEntityShipyardMarker", typeof(RenteVo.Shipwright.BlockEntities.BlockEntityShipyardMarker));
            api.RegisterBlockClass("BlockShipWheel", typeof(RenteVo.Shipwright.Blocks.BlockShipWheel));
            api.RegisterBlockEntityClass("BlockEntityShipWheel", typeof(RenteVo.Shipwright.BlockEntities.BlockEntityShipWheel));
            api.RegisterBlockClass("BlockShipSail", typeof(RenteVo.Shipwright.Blocks.BlockShipSail));
            api.RegisterBlockEntityClass("BlockEntityShipSail", typeof(RenteVo.Shipwright.BlockEntities.BlockEntityShipSail));
            // Shipwright fixture parts
            api.RegisterBlockClass("BlockFixtureWheel", typeof(BlockFixtureWheel));
            api.RegisterBlockEntityClass("BlockEntityWheelAnchor", typeof(BlockEntityWheelAnchor));
            api.RegisterBlockClass("BlockFixtureSails", typeof(BlockFixtureSails));
            api.RegisterBlockEntityClass("BlockEntitySailAnchor", typeof(BlockEntitySailAnchor));
            api.RegisterBlockClass("BlockFixtureSibling", typeof(BlockFixtureSibling));
            api.RegisterBlockEntityClass("BlockEntityFixtureSibling", typeof(BlockEntityFixtureSibling));
            api.RegisterBlockClass("BlockFixtureOar", typeof(BlockFixtureOar));
            api.RegisterBlockEntityClass("BlockEntityOarAnchor", typeof(BlockEntityOarAnchor));
            api.RegisterBlockClass("BlockDormantShipwright", typeof(BlockDormantShipwright));
            // Hull marker chiseled-block behavior -- attached at AssetsFinalize
            // to the customblockname="Hull Marker" chiseled block.
            api.RegisterBlockEntityBehaviorClass("ShipwrightHullMarker", typeof(RenteVo.Shipwright.BlockEntities.BEBehaviorHullMarker));
            // Shipwright enlarged ship entity + per-entity behaviors.
            api.RegisterEntity("EntityChunkyShip", typeof(RenteVo.Shipwright.EntityChunkyShip));
            // Entity behaviour codes are lowercase strings used by the ship entity's JSON. They
            // must match exactly.
            api.RegisterEntityBehaviorClass("shipyawoscillator",      typeof(RenteVo.Shipwright.Behaviors.EntityBehaviorShipYawOscillator));
            api.RegisterEntityBehaviorClass("shipphysics",            typeof(RenteVo.Shipwright.Behaviors.EntityBehaviorShipPhysics));
            api.RegisterEntityBehaviorClass("shipterraincollision",   typeof(RenteVo.Shipwright.Behaviors.EntityBehaviorShipTerrainCollision));
            api.RegisterEntityBehaviorClass("shipfluiddisplacement",  typeof(RenteVo.Shipwright.Behaviors.EntityBehaviorShipFluidDisplacement));
            api.RegisterEntityBehaviorClass("shipcontroller",         typeof(RenteVo.Shipwright.Behaviors.EntityBehaviorShipController));
            api.RegisterEntityBehaviorClass("shiprowingcadence",      typeof(RenteVo.Shipwright.Behaviors.EntityBehaviorShipRowingCadence));
            api.RegisterEntityBehaviorClass("shipposesmoothingpathtwo", typeof(RenteVo.Shipwright.Behaviors.EntityBehaviorShipPoseSmoothing_PathTwo));
            api.RegisterEntityBehaviorClass("shipvisualsmoothing",    typeof(RenteVo.Shipwright.Behaviors.EntityBehaviorShipVisualSmoothing));
            api.RegisterEntityBehaviorClass("shipseatsnap",           typeof(RenteVo.Shipwright.Behaviors.EntityBehaviorShipSeatSnap));

            // Seed the blueprint drop table for the drifter entity.
            EntityDrops.Register("game:drifter-normal", Systems.BlueprintDropTable.Default);
            // EntityDrops.Count is logged as a check that the drop table was seeded.
            Mod.Logger.Notification(
                "[RenteVo] Start() complete -- seeded EntityDrops(" +
                EntityDrops.Count + "). Ritual definitions will load in AssetsLoaded().");
        }

        /// <summary>
        /// The three loaders run in order after assets are loaded and before AssetsFinalize. That
        /// ordering lets the attach steps depend on the loaded data.
        /// </summary>
        public override void AssetsLoaded(ICoreAPI api)
        {
            base.AssetsLoaded(api);
            LoadRitualDefinitions(api);
            LoadScrollClueDefinitions(api);
            LoadMultiblockManifests(api);
        }

        /// <summary>
        /// The attach steps need every block from the assets to exist, which is why they run here
        /// rather than in Start.
        /// </summary>
        public override void AssetsFinalize(ICoreAPI api)
        {
            base.AssetsFinalize(api);
            // Material names are loaded before the attach calls.
            MaterialDisplayNames.Load(api);
            AttachIdolTierBehaviorToChiseledBlock(api);
            AttachTotemBehaviorToChiseledBlock(api);
            AttachMultiblockSubcomponentBehaviorToChiseledBlock(api);
            AttachDormantMultiblockMemberBehaviorToChiseledBlock(api);
            AttachDormantMultiblockBreakBehaviorToChiseledBlock(api);
            AttachChiseledWheelSteeringBehaviorToChiseledBlock(api);
            AttachChiseledOarAndSailBehaviorsToChiseledBlock(api);
            AttachShipwrightIdolChargeBehaviorToChiseledBlock(api);
            AttachAltarDiasBehaviorToChiseledBlock(api);
            AttachHullMarkerBehaviorToChiseledBlock(api);
            Anchor.AnchorSubsystem.OnAssetsFinalize(api);
        }
    }
}
