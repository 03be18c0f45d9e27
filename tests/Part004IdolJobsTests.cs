/*
 * Tests for idol carving, placement and multiblock jobs. Each test boots a host with part 004 and
 * DevMode on, so the /ra dev commands are registered. Most tests stand a granite block at 3 110 0,
 * prep or place an idol shape on it at 3 111 0, then drive chisel, wheel, key and click lines.
 * They then read the replies, the inventory, or the behaviors of the micro block that Micro
 * fetches. One test boots a second host on the first host's data path to show that a captured tier
 * survives a restart.
 */
using System;
using RenteVo;
using RenteVo.Idol;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Tests
{
    /// <summary>Idol and multiblock jobs of 004 run from host lines, dev commands on.</summary>
    public class Part004IdolJobsTests
    {
        /// <summary>
        /// When data is given, it is passed through as the host's data path, so a second boot
        /// reopens the world and mod config that an earlier host saved.
        /// </summary>
        static TestHost Boot(string data = null) => TestHost.WithModConfig(new[] { "004" }, data, ("rentevo.json", "{\"DevMode\": true}"));

        /// <summary>A ward idol primed one voxel short of novice at 3 111 0, looked at.</summary>
        static TestHost Primed(params string[] before)
        {
            // The player stands next to column 3, 0, and the granite below gives the prep command
            // a face to build on.
            var h = Boot();
            h.Run("tp 0.5 111 0.5", "place game:rockpolished-granite 3 110 0", "look 3 110 0");
            h.Run(before);
            // The last look targets the primed idol, so later chisel, break and use lines act on
            // it and not on the granite.
            h.Run("/ra idol prep madness-ward-idol novice 1", "look 3 111 0");
            return h;
        }

        /// <summary>
        /// Casts whatever block entity sits at 3, y, 0 to a micro block; the cast throws if no
        /// chiseled block is there, which fails the test at once.
        /// </summary>
        static BlockEntityMicroBlock Micro(TestHost h, int y = 111) => (BlockEntityMicroBlock)h.Session.Sapi.World.BlockAccessor.GetBlockEntity(new BlockPos(3, y, 0));

        [Fact]
        public void ChiselingTheMissingVoxelPopsTheIdolOffAndCountsMastery()
        {
            var h = Primed();
            // A 16×16×16 grid has 4096 cells; each canonical cuboid is expanded into it as a
            // filled flag, with a parallel byte per cell for its material.
            var grid = new bool[4096]; var mat = new byte[4096];
            var canon = RenteVoModSystem.IdolTemplates.Get("madness-ward-idol").GetCanonicalVoxelsForTier("novice");
            IdolValidator.ExpandCuboids(canon, grid); IdolValidator.ExpandCuboidsMaterial(canon, mat);
            // The test adds the first filled cell, and the pop-off it expects shows that cell was
            // the one the prep left out.
            int i = Array.IndexOf(grid, true);
            // The flat index splits as x = i % 16, y = i / 16 % 16, z = i / 256; for i = 300 that
            // gives 12, 2, 1.
            Assert.Contains("The idol comes free.", h.Run($"chisel add {i % 16} {i / 16 % 16} {i / 256} {mat[i]}", "wait 0.5"));
            Assert.Contains("1x rentevo:idol", h.Run("inv"));
            // The pop-off also counts one novice carve in the template's mastery.
            Assert.Contains("novice    = 1", h.Run("/ra idol mastery show madness-ward-idol"));
            Assert.Contains("air", h.Run("look 3 111 0"));
        }

        [Fact]
        public void BreakingAnIdolBeforeAnyTierIsCarvedGivesNoIdol()
        {
            var h = Primed();
            h.Run("break");
            Assert.DoesNotContain("rentevo:idol", h.Run("inv"));
        }

        [Fact]
        public void AutoCarveFromTheLegendCarvesTheIdolOnTheServer()
        {
            // Granting the pattern and setting skilled mastery happen before the prep, so the
            // legend offers an auto-carve button.
            var h = Primed("/ra idol grant madness-ward-idol", "/ra idol mastery set skilled madness-ward-idol");
            h.Run("hold game:chisel-steel", "wait 0.2", "key rentevo-idollegend");
            // A chisel alone is refused; picking up a hammer and reopening the legend lets the
            // same button carve.
            Assert.Contains("You need a hammer and a chisel.", h.Run("click Auto-carve to Novice", "wait 0.2"));
            h.Run("pickup game:hammer-iron", "key rentevo-idollegend");
            Assert.Contains("The idol is carved.", h.Run("click Auto-carve to Novice", "wait 0.2"));
            Assert.Equal("novice", Micro(h).GetBehavior<BEBehaviorIdolTier>().LastPopOffTier);
            Assert.InRange(h.Session.PlayerState.Inventory.ActiveHotbarSlot.Itemstack.Attributes.GetInt("durability"), 1, 999);
        }

        [Fact]
        public void ScrollingWithAChiselTurnsTheIdolOnTheServer()
        {
            var h = Primed();
            // The cuboids are copied into arrays, so each comparison sees the state at that moment
            // and not the live list.
            var before = Micro(h).VoxelCuboids.ToArray();
            // Without a chisel the wheel goes to the hotbar; with one it is taken and turns the
            // idol, and the opposite scroll restores the exact cuboids.
            Assert.Contains("Wheel 1: hotbar", h.Run("wheel 1"));
            Assert.Contains("Wheel 1: taken", h.Run("hold game:chisel-steel", "wheel 1"));
            Assert.NotEqual(before, Micro(h).VoxelCuboids.ToArray());
            h.Run("wheel -1");
            Assert.Equal(before, Micro(h).VoxelCuboids.ToArray());
        }

        [Fact]
        public void ChiselingOffersTheWheelAndTheLegendsPickerRetargetsItsSegment()
        {
            var h = Boot();
            // After the rim shape is placed, maxout and one chisel removal make the game offer the
            // wheel's segment choice.
            h.Run("tp 0.5 111 0.5", "place game:rockpolished-granite 3 110 0", "look 3 110 0", "/ra idol placeshape shipwright-wheel-seg-rim master", "look 3 111 0");
            h.Run("/ra maxout", "hold game:chisel-steel", "chisel remove 0 0 0", "wait 0.5");
            Assert.Contains("set as the hub (base)", h.Run("click Ship's Wheel", "wait 0.2"));
            h.Run("key rentevo-idollegend", "click Deck 2", "wait 0.1");
            // After Deck 2 is picked in the legend, the check reports the hub missing one block
            // below, so the block now counts as the rim at wireframe step 0.
            Assert.Contains("segment 'hub' missing at 3, 110, 0", h.Run("click", "wait 0.1", "/ra idol multiblock check"));
            var seg = Micro(h).GetBehavior<BEBehaviorMultiblockSubcomponent>();
            Assert.Equal(("rim", 0), (seg.MultiblockSubcomponentId, seg.WireframeStep));
            // A hub carved above: as the rim its hub would be the block below, which carves the rim already.
            h.Run("/ra idol placeshape shipwright-wheel-seg-hub master", "look 3 112 0", "/ra idol multiblock force-commit shipwright-wheel");
            // The request asks to turn the upper block into a rim; the assert below expects it to
            // stay a hub.
            MultiblockSegmentPickService.SendRequest(RenteVoModSystem.RitualNet, new BlockPos(3, 112, 0), "rim");
            h.Run("wait 0.1");
            Assert.Equal("hub", Micro(h, 112).GetBehavior<BEBehaviorMultiblockSubcomponent>().MultiblockSubcomponentId);
        }

        [Fact]
        public void PageUpAndPageDownPinAndMoveTheGuideSliceInTheLegend()
        {
            var h = Primed("/ra idol grant madness-ward-idol");
            h.Run("hold game:chisel-steel", "wait 0.2", "key rentevo-idollegend");
            // Turning the slice on leaves the guide following the chisel until a page key pins it.
            Assert.Contains("follow (PgUp/Dn pins)", h.Run("click Slice: OFF", "wait 0.1", "gui"));
            // Two ups and one down move the pinned slice one layer up overall; the dump then shows
            // layer 14 of 15.
            Assert.Contains("Layer 14/15 pinned", h.Run("key rentevo-idolslice-up", "key rentevo-idolslice-up", "key rentevo-idolslice-down", "wait 0.1", "gui"));
        }

        [Fact]
        public void FourPlacedWardIdolsFormAWardZoneAndABrokenOneComesBack()
        {
            var h = Boot();
            h.Run("tp 0.5 111 0.5");
            // The four corners span x and z from −2 to 3, a square five blocks on a side, with a
            // ward idol used onto each.
            foreach (var (x, z) in new[] { (-2, -2), (3, -2), (-2, 3), (3, 3) })
                h.Run($"place game:rockpolished-granite {x} 110 {z}", $"look {x} 110 {z}", "/ra idol give madness-ward-idol novice", "use");
            Assert.Contains("kind=Ward template=madness-ward-idol tier=novice", h.Run("/ra idol zones"));
            // Breaking a placed idol gives it back at its tier.
            Assert.Contains("Novice Ward Idol of Madness", h.Run("look 3 111 3", "break", "tooltip"));
        }

        [Fact]
        public void AnIdolUsedOnAFaceBelowTallGrassIsPlacedOverTheGrass()
        {
            var h = Boot();
            // The tall grass fills the space above the used face, and the idol takes that space
            // instead of being refused.
            h.Run("tp 0.5 111 0.5", "place game:rockpolished-granite 3 110 0", "place game:tallgrass-medium-free 3 111 0", "look 3 110 0", "/ra idol give madness-ward-idol novice", "use");
            Assert.Contains("game:chiseledblock", h.Run("look 3 111 0"));
        }

        [Fact]
        public void ACapturedTierKeepsTheTemplatesFormationAfterARestart()
        {
            var h = Boot();
            h.Run("tp 0.5 111 0.5", "place game:rockpolished-granite 3 110 0", "look 3 110 0", "/ra idol placeshape madness-ward-idol master", "look 3 111 0");
            Assert.Contains("EXACT MATCH AT 'master' TIER", h.Run("/ra idol validate"));
            Assert.Contains("Captured 'madness-ward-idol' :: novice tier", h.Run("/ra idol capture madness-ward-idol novice"));
            // Booting on the first host's data path reloads the saved world, so the captured
            // novice formation is still counted.
            h = Boot(h.DataPath);
            Assert.Contains("Completed formations: 1", h.Run("tp 0.5 111 0.5", "/ra idol formation madness-ward-idol novice 5"));
        }

        [Fact]
        public void WheelSegmentsPopOffAsOneDormantWheelOnceBothStand()
        {
            var h = Boot();
            h.Run("tp 0.5 111 0.5", "place game:rockpolished-granite 3 110 0", "look 3 110 0", "/ra idol placeshape shipwright-wheel master", "wait 0.2");
            // Just after placement the check still sees the rim missing one block up; a second
            // later both segments stand and the wheel pops off.
            Assert.Contains("segment 'rim' missing at 3, 112, 0", h.Run("look 3 111 0", "/ra idol multiblock check"));
            Assert.Contains("The Ship's Wheel pops off into your hands", h.Run("wait 1"));
            Assert.Contains("rentevo:shipwright-dormant-wheel", h.Run("inv"));
        }
    }
}
