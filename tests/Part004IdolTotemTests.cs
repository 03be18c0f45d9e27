/*
 * Tests for the multiblock manifest, corner totem tiers, pentagram geometry, facing conditions and
 * the spirit journey tracker. Most of these call the RenteVo types directly, with a fake knowledge
 * source or hand-written JSON, and check what they return. The world tests boot a host with part
 * 004 to get a server API. They stamp chiseled blocks with segment or tier behaviors by hand, then
 * validate the wheel, detect the shipyard box and compute idol glow. The pentagon test registers
 * its commands and checks a spawned figure from two places.
 */
using Newtonsoft.Json.Linq;
using RenteVo.Idol;
using RenteVo.Totem;
using RenteVo.Totem.Altar;
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    public class Part004IdolTotemTests
    {
        /// <summary>
        /// A fixed knowledge source: only the shipwright-sanctification clue has a stage, taken
        /// from Stage, and every clue reads as fully decoded once Decoded is set; no pattern or
        /// journey progress is ever known.
        /// </summary>
        class Knowledge : IPatternKnowledgeSource
        {
            public int Stage; public bool Decoded;
            public bool KnowsPattern(string templateId) => false;
            public int GetClueStage(string clueId) => clueId == "shipwright-sanctification" ? Stage : 0;
            public bool HasAnyJourneyProgress() => false;
            public bool IsClueFullyDecoded(string clueId) => Decoded;
        }

        [Fact]
        public void ManifestLoadsAndNamesSegmentsNautically()
        {
            Assert.DoesNotContain("[Host Error]", new TestHost("004").All);
            // Newtonsoft's JObject.Parse accepts these unquoted keys and single quotes; the rim is
            // offset by dx 1 from the hub, and the nautical style labels it port.
            var m = MultiblockManifestLoader.FromJson(JObject.Parse(
                "{multiblockId:'wheel',labelStyle:'nautical',subcomponents:[{id:'hub',templateId:'a'},{id:'rim',templateId:'b',dx:1}]}"), "t");
            Assert.Equal("hub", m.AnchorSubcomponentId);
            Assert.Equal("rim (port)", MultiblockSegmentNames.SegmentWordWithPosition(m, m.GetSubcomponent("rim")));
            Assert.Equal((0, -1), MultiblockIdolValidator.CanonicalOffsetToWorld(1, 0, 1));
            // Two subcomponents with the same id make the loader throw instead of keeping either
            // one.
            Assert.Throws<MultiblockManifestParseException>(() => MultiblockManifestLoader.FromJson(
                JObject.Parse("{multiblockId:'x',subcomponents:[{id:'a',templateId:'t'},{id:'a',templateId:'t'}]}"), "t"));
        }

        [Fact]
        public void CornerTotemTiersFollowTheSanctificationClue()
        {
            var k = new Knowledge { Stage = 2 };
            // Clue stage 2 unlocks tiers up to practiced.
            Assert.Equal("practiced", ShipyardCornerTotemPolicy.HighestUnlockedTier(k));
            k.Stage = 3;
            // Stage 3 alone still leaves master locked; master also needs the clue fully decoded,
            // and with stage 0 and no decoding no tier is unlocked, so null comes back.
            Assert.False(ShipyardCornerTotemPolicy.TierIsUnlocked(k, "master"));
            k.Decoded = true;
            Assert.Equal("master", ShipyardCornerTotemPolicy.HighestUnlockedTier(k));
            Assert.Null(ShipyardCornerTotemPolicy.HighestUnlockedTier(new Knowledge()));
        }

        [Fact]
        public void PentagramHasFiveCrossingsAsPhosphoriteSlots()
        {
            var g = PentagramGeometryComputer.Compute(42, new BlockPos(100, 64, 100), 7);
            Assert.Equal(5, g.Vertices.Length);
            // The phosphorite slots are exactly the inner vertices, the five points where the star
            // lines cross; at least five line blocks carry the crossing flag, and one altar sits
            // on the centre column.
            Assert.Equal(g.InnerVertices, g.PhosphoritePositions);
            Assert.True(System.Array.FindAll(g.StarLineBlocks, s => s.IsIntersection).Length >= 5);
            Assert.Contains(g.AllAltarPositions, p => p.X == 100 && p.Z == 100);
        }

        [Fact]
        public void FacingConditionFoldsYawAndReportsFailure()
        {
            var east = new FacingDirectionCondition { TargetYaw = FacingDirectionCondition.YAW_EAST, DirectionName = "east" };
            // 6.2 rad passes, so the yaw is folded into one turn before it is compared; 3.1 rad,
            // about half a turn away from 6.2, fails and names the 30 degree window.
            Assert.True(east.Evaluate(new JourneyEvalContext { PlayerYaw = 6.2f }).Passed);
            var r = east.Evaluate(new JourneyEvalContext { PlayerYaw = 3.1f });
            Assert.False(r.Passed);
            Assert.Contains("need within 30 deg of east", r.FailureDetail);
            // A result built from one failed check is not all passed.
            Assert.False(new JourneyEvalResult(new[] { r }).AllPassed);
        }
            [Fact]
        public void JourneyStagesAreSeededAndTrackerCompletesOnLastStage()
        {
            // After Initialize(7), stage 0 has no conditions, and asking twice for stage 3 gives
            // the same two descriptions.
            SpiritJourneyDefinitionFactory.Initialize(7);
            Assert.Empty(SpiritJourneyDefinitionFactory.BuildStageDefinition("ironfang", 0).Conditions);
            var first = SpiritJourneyDefinitionFactory.GetConditionDescriptions("ironfang", 3);
            Assert.Equal(2, first.Count);
            Assert.Equal(first, SpiritJourneyDefinitionFactory.GetConditionDescriptions("ironfang", 3));
            var t = new SpiritJourneyProgressionTracker();
            // An advance before any discovery returns −1; after the discovery at time 1, advances
            // at times 2 to 5 return stages 1 to 4, which completes the journey.
            Assert.Equal(-1, t.AdvanceStage("p", "ironfang", 1));
            t.RecordDiscovery("p", "ironfang", 1);
            for (int i = 1; i <= 4; i++) Assert.Equal(i, t.AdvanceStage("p", "ironfang", 1 + i));
            Assert.True(t.IsJourneyComplete("p", "ironfang"));
            // Once the journey is complete, a further advance is refused with −1.
            Assert.Equal(-1, t.AdvanceStage("p", "ironfang", 9));
            var copy = new SpiritJourneyProgressionTracker();
            // A snapshot round trip keeps the time of the last stage reached, 5.0 from the advance
            // at i = 4.
            copy.LoadSnapshot(t.ToSnapshot());
            Assert.Equal(5.0, copy.GetStageReachedTime("p", "ironfang"));
        }
            [Fact]
        public void PentagonSpawnAndCheckValidate()
        {
            var h = new TestHost("004");
            // The pentagon commands are registered on this host by hand; a spawn at the origin
            // then checks as PASS, while a smaller spawn made elsewhere checks as FAIL.
            RenteVo.Commands.PentagonTestCommands.Register(h.Session.Sapi);
            h.Run("tp 0 120 0");
            Assert.Contains("Validation: PASS", h.Run("/ra totem pentagon spawn 6"));
            Assert.Contains("Validation: PASS", h.Run("/ra totem pentagon check"));
            h.Run("tp 40 120 40", "/ra totem pentagon spawn 1");
            Assert.Contains("Validation: FAIL", h.Run("/ra totem pentagon check"));
        }
            [Fact]
        public void WheelManifestFromAssetsValidatesOnlyWhenEverySegmentAgrees()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi;
            var templates = new IdolTemplateRegistry();
            // The rentevo assets hold seven idol templates, and the wheel manifest is read from
            // its multiblock JSON asset.
            Assert.Equal(7, templates.LoadFromAssets(sapi, "rentevo"));
            var manifests = new MultiblockManifestRegistry();
            manifests.Register(MultiblockManifestLoader.FromJson(JObject.Parse(sapi.Assets.Get(
                new Vintagestory.API.Common.AssetLocation("rentevo:config/idoltemplates/multiblock/shipwright-wheel.json")).ToText()), "wheel"));
            // As the start does in AssetsFinalize: the chiseled block carries the segment stamp.
            sapi.RegisterBlockEntityBehaviorClass("MultiblockSubcomponent", typeof(BEBehaviorMultiblockSubcomponent));
            var chisel = sapi.World.GetBlock(new Vintagestory.API.Common.AssetLocation("game:chiseledblock"));
            // With the behavior attached to the chiseled block type, each block placed afterwards
            // carries a segment stamp that can be set directly.
            chisel.BlockEntityBehaviors = new[] { new Vintagestory.API.Common.BlockEntityBehaviorType { Name = "MultiblockSubcomponent" } };
            h.Run("place game:chiseledblock 5 120 5", "place game:chiseledblock 5 121 5");
            // Each block gets one fixed cuboid word plus the wheel template, rotation 0 and
            // wireframe step 4; only the segment id differs.
            foreach (var (y, seg, vox) in new[] { (120, "hub", 16773120u), (121, "rim", 16248832u) })
            {
                var be = (Vintagestory.GameContent.BlockEntityMicroBlock)sapi.World.BlockAccessor.GetBlockEntity(new BlockPos(5, y, 5));
                be.VoxelCuboids.Add(vox);
                var b = be.GetBehavior<BEBehaviorMultiblockSubcomponent>();
                (b.MultiblockTemplateId, b.MultiblockSubcomponentId, b.Rotation, b.WireframeStep) = ("shipwright-wheel", seg, 0, 4);
            }
            var top = new BlockPos(5, 121, 5);
            // Validation from the top block succeeds while every segment agrees; turning the hub
            // to rotation 1 gives RotationMismatch.
            Assert.Equal(MultiblockValidationStatus.Valid, MultiblockIdolValidator.TryValidate(sapi.World, top, manifests).Status);
            Assert.NotNull(MultiblockIdolValidator.TryFindGeometricArrangement(sapi.World, top, manifests.Get("shipwright-wheel"), templates));
            sapi.World.BlockAccessor.GetBlockEntity(new BlockPos(5, 120, 5)).GetBehavior<BEBehaviorMultiblockSubcomponent>().Rotation = 1;
            Assert.Equal(MultiblockValidationStatus.RotationMismatch, MultiblockIdolValidator.TryValidate(sapi.World, top, manifests).Status);
        }
            [Fact]
        public void ShipyardCornersFormARectangleAndIdolGlowFollowsTier()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi;
            sapi.RegisterBlockEntityBehaviorClass("IdolTier", typeof(BEBehaviorIdolTier));
            var chisel = sapi.World.GetBlock(new Vintagestory.API.Common.AssetLocation("game:chiseledblock"));
            // Each chiseled block placed afterwards carries an IdolTier behavior, set by hand to
            // the corner template at novice.
            chisel.BlockEntityBehaviors = new[] { new Vintagestory.API.Common.BlockEntityBehaviorType { Name = "IdolTier" } };
            var template = new IdolTemplate { TemplateId = "shipyard-corner-totem", LightHsv = new byte[] { 10, 5, 20 } };
            BEBehaviorIdolTier last = null;
            // The corners at x 0 and 7 and z 0 and 4 mark a rectangle; detection from the last
            // corner finds one box with inner side 4.
            foreach (var (x, z) in new[] { (0, 0), (7, 0), (0, 4), (7, 4) })
            {
                h.Run($"place game:chiseledblock {x} 120 {z}");
                last = sapi.World.BlockAccessor.GetBlockEntity(new BlockPos(x, 120, z)).GetBehavior<BEBehaviorIdolTier>();
                (last.TemplateId, last.LastPopOffTier) = (template.TemplateId, "novice");
            }
            var found = new ShipyardBoxFormationSpec().DetectFromPlacement(sapi.World, new BlockPos(7, 120, 4), "novice", template);
            Assert.Single(found);
            Assert.Equal(4, found[0].InnerSide);
            last.RaiseActivated(RenteVo.Systems.IdolActivationReason.Placed);
            last.BaseLightHsv = template.LightHsv;
            // Once activated by placement, the glow keeps the base hue and saturation but drops
            // the last value from 20 to 6; recording chisel activity then gives no light at all.
            Assert.Equal(new byte[] { 10, 5, 6 }, last.ComputeEffectiveLightHsv());
            last.RecordChiselActivity();
            Assert.Null(last.ComputeEffectiveLightHsv());
        }
    }
}
