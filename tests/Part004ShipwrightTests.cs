// Part 004 Compat and Shipwright: the Harmony installers in the build patch the stand-in and the
// events they raise reach their subscribers; the mini-dimension hull model the ship physics reads.
using System;
using System.Linq;
using RenteVo.Compat;
using RenteVo.Shipwright.BlockEntities;
using RenteVo.Shipwright.Patches;
using RenteVo.Shipwright.Seating;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Xunit;

namespace Tests
{
    public class Part004ShipwrightTests
    {
        [Fact]
        public void CompatInstallersPatchTheStandInAndUninstall()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi;
            // The start sets the config before it installs the patches.
            typeof(RenteVo.RenteVoModSystem).GetProperty("Config")!.SetValue(null, RenteVo.RenteVoModSystem.Config ?? new RenteVo.Config.RitualConfig());
            // The installers take different arguments (the server API, its logger, the client API
            // or none), so each is wrapped as an Action and run in one loop.
            Action[] install = { () => ShipwrightClueEventPatchesInstaller.Install(sapi), () => ShipwrightSanctificationEventPatchesInstaller.Install(sapi.Logger),
                CraftingCompleteInstaller.Install, DamageSurvivedInstaller.Install, () => StabilityPenaltyInstaller.Install(sapi),
                () => TranslocatorTeleportInstaller.Install(sapi), () => BowShotInstaller.Install(sapi.Logger), () => MeleeHitInstaller.Install(sapi.Logger),
                () => WoodMiningSpeedInstaller.Install(sapi.Logger), () => ChiselToolModesNullGuardInstaller.Install(h.Session.Capi), () => DrifterBarrierInstaller.Install(sapi) };
            // The uninstall list matches the install list one for one.
            Action[] uninstall = { ShipwrightClueEventPatchesInstaller.Uninstall, ShipwrightSanctificationEventPatchesInstaller.Uninstall,
                CraftingCompleteInstaller.Uninstall, DamageSurvivedInstaller.Uninstall, StabilityPenaltyInstaller.Uninstall,
                TranslocatorTeleportInstaller.Uninstall, BowShotInstaller.Uninstall, MeleeHitInstaller.Uninstall, WoodMiningSpeedInstaller.Uninstall,
                ChiselToolModesNullGuardInstaller.Uninstall, DrifterBarrierInstaller.Uninstall };
            foreach (var a in install) a();
            // An installer that logs FAILED fails the test.
            Assert.DoesNotContain("FAILED", h.All);
            // The bed's interact method has postfixes after the installs and none after the
            // uninstall list runs, so none of them are left for later tests.
            Assert.NotEmpty(HarmonyLib.Harmony.GetPatchInfo(typeof(BlockBed).GetMethod("OnBlockInteractStart"))!.Postfixes);
            foreach (var a in uninstall) a();
            Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(typeof(BlockBed).GetMethod("OnBlockInteractStart"))!.Postfixes);
        }

        [Fact]
        public void BedSleepAndAnvilCraftReachTheirSubscribers()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi;
            BlockPos slept = null; ItemStack crafted = null;
            Action<IServerPlayer, BlockPos> onBed = (p, pos) => slept = pos;
            Action<IServerPlayer, ItemStack> onCraft = (p, s) => crafted = s;
            // Handlers go onto the static events before the installs, and the same delegate
            // instances are kept so finally can detach them.
            BedMountPatch.OnBedSleep += onBed; AnvilCheckIfFinishedPatch.OnAnvilCraftComplete += onCraft;
            BedMountInstaller.Install(); CraftingCompleteInstaller.Install();
            try
            {
                // The bed's interact goes through the installed patch, which hands the selected
                // position 1, 111, 2 to OnBedSleep.
                new BlockBed().OnBlockInteractStart(sapi.World, h.Session.ServerPlayer, new BlockSelection { Position = new BlockPos(1, 111, 2) });
                var output = new ItemStack(sapi.World.GetBlock(0));
                // The anvil gets just the state CheckIfFinished needs: an API, a position and a
                // selected recipe whose output is a resolved stack of block 0.
                var anvil = new BlockEntityAnvil { Api = sapi, Pos = new BlockPos(0, 111, 0), SelectedRecipeId = 3,
                    SelectedRecipe = new SmithingRecipe { Output = new JsonItemStack { ResolvedItemstack = output } } };
                anvil.CheckIfFinished(h.Session.ServerPlayer);
                Assert.Equal(new BlockPos(1, 111, 2), slept);
                Assert.NotNull(crafted);
            }
            finally
            {
                BedMountInstaller.Uninstall(); CraftingCompleteInstaller.Uninstall();
                BedMountPatch.OnBedSleep -= onBed; AnvilCheckIfFinishedPatch.OnAnvilCraftComplete -= onCraft;
            }
        }

        [Fact]
        public void HullOnAMiniDimensionGivesSurfaceVolumeAndIndexedPosition()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi;
            var dim = sapi.World.BlockAccessor.CreateMiniDimension(new Vec3d(100, 108, 100));
            int subId = sapi.Server.LoadMiniDimension(dim);
            // Granite is used if it is found; otherwise any non-air, non-liquid block stands in.
            int rock = sapi.World.GetBlock(new AssetLocation("game:rock-granite"))?.Id ?? sapi.World.Blocks.First(b => b.Id != 0 && !b.IsLiquid()).Id;
            // A 3 x 2 x 1 slab in local cells (0..2, 0..1, 0).
            for (int x = 0; x < 3; x++)
                for (int y = 0; y < 2; y++)
                {
                    var p = new BlockPos(x, y, 0, 0);
                    dim.AdjustPosForSubDimension(p);
                    p.SetDimension(1);
                    dim.SetBlock(rock, p);
                }
            // The bounds reach past the slab on every side, so the integrators also scan empty
            // cells.
            var bounds = new Cuboidi(-2, -2, -2, 5, 5, 3);
            var surface = HullSurfaceIntegrator.Build(dim, bounds);
            // 3 × 2 × 1 makes 6 solid voxels, and only the 3 top cells have an open +Y face.
            Assert.Equal(6, surface.SolidVoxelCount);
            Assert.Equal(3, surface.FacePlusY.Count);
            // Column x 1 has its top voxel at y 1, so its top surface is at ship-relative Y 2.0.
            Assert.Equal(2.0, surface.TopVoxelShipRelativeY[HullSurfaceIntegrator.PackKey(1, 0, 0)]);
            // Packing and unpacking keep negative coordinates.
            HullSurfaceIntegrator.UnpackKey(HullSurfaceIntegrator.PackKey(-4, 7, -9), out int ux, out int uy, out int uz);
            Assert.Equal((-4, 7, -9), (ux, uy, uz));
            // Waterline 1.5 blocks above the ship's origin: the bottom row is under, the top row half.
            Assert.Equal(4.5, HullVolumeIntegrator.Integrate(dim, bounds, 1.5).DisplacedVolumeBlocks, 3);

            // The static index is loaded from null, given one record, serialised with
            // SerializerUtil, deserialised and loaded back.
            ShipPositionIndex.LoadSnapshot(null);
            ShipPositionIndex.Record(77, 100, 108, 100, subId);
            var restored = SerializerUtil.Deserialize<System.Collections.Generic.Dictionary<long, ShipPositionRecord>>(SerializerUtil.Serialize(ShipPositionIndex.ToSnapshot()));
            ShipPositionIndex.LoadSnapshot(restored);
            // That record's sub-dimension id and its sequence number 1 survive the round trip.
            Assert.Equal(subId, ShipPositionIndex.Get(77)!.SubDimensionId);
            Assert.Equal(1, ShipPositionIndex.Get(77)!.SequenceNumber);
        }

        [Fact]
        public void WheelAndSailOnAShipRegisterUnderItsSubDimension()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi;
            // Column 2, row 0 of the slot grid: X is 8192 + 2 × 16384 + 3 and Z is 8192 + 5, which
            // gives sub-dimension 2.
            var pos = new BlockPos(8192 + 2 * 16384 + 3, 5, 8192 + 5, 1);
            int subId = Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            var wheel = new BlockEntityShipWheel { Pos = pos };
            var sail = new BlockEntityShipSail { Pos = pos.AddCopy(1, 0, 0) };
            wheel.Initialize(sapi); sail.Initialize(sapi);
            // Two turns one way and one back leave the wheel at 0.25, and two sail cycles leave
            // the sail at 1.
            wheel.Turn(1); wheel.Turn(1); wheel.Turn(-1);
            sail.Cycle(); sail.Cycle();
            Assert.Equal(2, subId);
            Assert.Equal(0.25f, ShipControlRegistry.GetWheels(subId).Single().WheelTurn);
            Assert.Equal(1f, ShipControlRegistry.GetSails(subId).Single().SailPosition);
            // Once the wheel is removed, no wheel stays registered under sub-dimension 2.
            wheel.OnBlockRemoved(); sail.OnBlockRemoved();
            Assert.Empty(ShipControlRegistry.GetWheels(subId));
        }

        [Fact]
        public void SmoothingSamplesBetweenPosesAndSeatIdsKeepNegativeCells()
        {
            var buffer = new ShipPoseSmoothingBuffer(4);
            // An empty buffer has nothing to sample and reports not ok.
            Assert.False(buffer.SampleAtTime(1000, 100).Ok);
            buffer.PushSnapshot(1000, new Vec3d(0, 0, 0), 6.2f);
            buffer.PushSnapshot(1200, new Vec3d(10, 0, 0), 0.1f);
            // Sampling at 1200 with 100 gives X 5, halfway between the snapshots at X 0 and X 10.
            var (pos, yaw, ok) = buffer.SampleAtTime(1200, 100);
            Assert.True(ok);
            Assert.Equal(5, pos.X, 3);
            // Halfway across the 0/2π seam, not back through π.
            Assert.True(yaw > 6.2f);
            // A seat id built with a negative Y parses back to the same cell.
            string id = ShipSeatIds.Format(ShipSeatIds.AnchorPrefixes[0], 5, -3, 2);
            Assert.True(ShipSeatIds.TryParseAnchorPos(id, out int x, out int y, out int z));
            Assert.Equal((5, -3, 2), (x, y, z));
        }

        [Fact]
        public void DimensionAwareTranspilersRewriteTheServerBlockPackets()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi;
            RenteVo.Shipwright.Patches.ShipHandleBlockInteractDimAwarePatchInstaller.Install(sapi);
            RenteVo.Shipwright.Patches.ShipBlockEntityPacketDimPatchInstaller.Install(sapi);
            try
            {
                Assert.DoesNotContain("failed", h.All);
                var sim = new Vintagestory.Server.ServerSystemBlockSimulation(sapi.server);
                Assert.NotEmpty(HarmonyLib.Harmony.GetPatchInfo(typeof(Vintagestory.Server.ServerSystemBlockSimulation).GetMethod("HandleBlockInteract"))!.Transpilers);
                // The counter is read before the call, so promotions from earlier tests do not
                // matter.
                long before = RenteVo.Shipwright.Patches.BlockEntityPacketDimAwareTranspiler.PromotionsApplied;
                // A packet for a cell in the mini-dimension range arrives without its dimension.
                sim.HandleBlockEntityPacket(h.Session.ServerPlayer, 100, 5, 300 * 16384, 1, new byte[0]);
                // Exactly one promotion is applied for that one packet.
                Assert.Equal(before + 1, RenteVo.Shipwright.Patches.BlockEntityPacketDimAwareTranspiler.PromotionsApplied);
            }
            finally
            {
                RenteVo.Shipwright.Patches.ShipHandleBlockInteractDimAwarePatchInstaller.Uninstall();
                RenteVo.Shipwright.Patches.ShipBlockEntityPacketDimPatchInstaller.Uninstall();
            }
        }

        [Fact]
        public void BlockEditGraceHoldsThePlayerOnItsFloorInALaterWorldToo()
        {
            // This first host exists only to run a world before the second one starts.
            new TestHost("004");
            // A second world started in the same process, as after leaving the first.
            var h = new TestHost("004");
            var player = h.Session.ServerPlayer.Entity;
            // Grace is marked at the current world time, and the player is then pushed 1 block
            // below the floor; 0.2 seconds later the player is back at the floor height.
            BoatBlockGraceTracker.MarkGrace(player, h.Session.Sapi.World.ElapsedMilliseconds);
            double floor = player.Pos.Y;
            player.Pos.Y = floor - 1;
            h.Run("wait 0.2");
            Assert.Equal(floor, player.Pos.Y);
        }

        /// <summary>
        /// A block entity that only exposes the mesh angle, so the rotation chosen at placement can
        /// be read back.
        /// </summary>
        class RotatableEntity : BlockEntity, IRotatablePlaceable { public float MeshAngleRad { get; set; } }

        [Fact]
        public void DeckPlacementTurnsTheBlockByWhereTheDeckWasHit()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi;
            sapi.RegisterBlockEntityClass("TestRotatable", typeof(RotatableEntity));
            var block = new Block { Code = new AssetLocation("rentevo:testrotatable"), EntityClass = "TestRotatable" };
            sapi.server.AddBlock(block);
            var behavior = new BlockBehaviorRotateablePlaceable(block);
            // A deck cell in the mini-dimension range, hit on its east side (+X).
            var sel = new BlockSelection { Position = new BlockPos(100, 5, 300 * 16384, 1), HitPosition = new Vec3d(1, 0.5, 0.5) };
            var handling = EnumHandling.PassThrough;
            RenteVo.Shipwright.Patches.ShipRotateablePlaceablePatchInstaller.InstallServer();
            try
            {
                // With the server patch installed, DoPlaceBlock has to succeed on the deck cell.
                Assert.True(behavior.DoPlaceBlock(sapi.World, h.Session.ServerPlayer, sel, null, ref handling));
            }
            finally { RenteVo.Shipwright.Patches.ShipRotateablePlaceablePatchInstaller.UninstallServer(); }
            var be = (RotatableEntity)sapi.World.BlockAccessor.GetBlockEntity(sel.Position);
            // A hit on the east side turns the block to −π/2.
            Assert.Equal(-GameMath.PIHALF, be.MeshAngleRad, 3);
        }

        [Fact]
        public void ShipwrightInstallersInTheBuildPatchTheStandInAndUninstall()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi; var capi = h.Session.Capi;
            typeof(RenteVo.RenteVoModSystem).GetProperty("Config")!.SetValue(null, RenteVo.RenteVoModSystem.Config ?? new RenteVo.Config.RitualConfig());
            var errors = new System.Collections.Generic.List<string>();
            // Each install runs in its own try, so a failure is stored with its label and the rest
            // still run; the assert then lists every message.
            void Run(string what, Action a) { try { a(); } catch (Exception e) { errors.Add(what + ": " + e.Message); } }
            Run("awakened oar", () => AwakenedOarCarveHideInstaller.Install(capi));
            Run("awakened sail", () => AwakenedSailMastHideInstaller.Install(capi));
            Run("audio anchor", () => ShipAudioAnchorPatchInstaller.Install(capi));
            Run("bucket fill", () => ShipBucketFillFromBlockPatchInstaller.Install(sapi));
            Run("chest placement", ShipChestPlacementPatchInstaller.InstallServer);
            Run("firepit chain", () => ShipFirepitDeepChainDebugLogPatchInstaller.Install(sapi));
            Run("firepit bind", () => ShipFirepitInventoryBindDebugLogPatchInstaller.Install(sapi));
            Run("ground check", () => ShipGroundCheckPatchInstaller.InstallServer(sapi));
            Run("liquid gate", () => ShipLiquidFlowGateInstaller.Install(sapi));
            Run("absorption", () => ShipMicroBlockAbsorptionDiagnosticPatchInstaller.Install(sapi));
            Run("sound anchor", () => ShipMiniDimSoundAnchorInstaller.Install(capi));
            Run("chokepoint", () => ShipSendBlockEntityPacketChokepointInstaller.Install(capi));
            Run("hv orientation", ShipSuggestedHVOrientationPatchInstaller.InstallServer);
            Run("windmill wind", () => ShipWindmillWindReadPatchInstaller.Install(sapi));
            Assert.True(errors.Count == 0, string.Join("\n", errors));
            // The log is also searched for " failed" in any letter case.
            Assert.DoesNotContain(" failed", h.All, StringComparison.OrdinalIgnoreCase);
            // Every installer from the list above is uninstalled after the checks.
            foreach (var u in new Action[] { AwakenedOarCarveHideInstaller.Uninstall, AwakenedSailMastHideInstaller.Uninstall, ShipAudioAnchorPatchInstaller.Uninstall,
                ShipBucketFillFromBlockPatchInstaller.Uninstall, ShipChestPlacementPatchInstaller.UninstallServer, ShipFirepitDeepChainDebugLogPatchInstaller.Uninstall,
                ShipFirepitInventoryBindDebugLogPatchInstaller.Uninstall, ShipGroundCheckPatchInstaller.UninstallServer, ShipLiquidFlowGateInstaller.Uninstall,
                ShipMicroBlockAbsorptionDiagnosticPatchInstaller.Uninstall, ShipMiniDimSoundAnchorInstaller.Uninstall, ShipSendBlockEntityPacketChokepointInstaller.Uninstall,
                ShipSuggestedHVOrientationPatchInstaller.UninstallServer, ShipWindmillWindReadPatchInstaller.Uninstall })
                u();
        }
    }
}
