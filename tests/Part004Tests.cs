/*
 * Exercises three pieces of part 004: constellation and recipe assets plus anchor signature
 * generation limited to currently visible glyphs, the anchor network registry across placement,
 * destruction and a serialize round trip, and ley-line intensity around a hotspot. Only the first
 * test boots a TestHost, because it needs the server API to read assets; the others call the
 * registry and static ley-line methods directly.
 */
using System;
using System.Linq;
using RenteVo.Anchor;
using RenteVo.Celestial;
using RenteVo.Config;
using RenteVo.Systems;
using Vintagestory.API.Util;
using Xunit;

namespace Tests
{
    public class Part004Tests
    {
        [Fact]
        public void ConstellationsLoadAndAnchorSignaturesUseOnlyRisingGlyphs()
        {
            var h = new TestHost("004");
            Assert.DoesNotContain("[Host Error]", h.All);
            // Both loaders read from the booted server's assets, so the counts checked below
            // depend on the asset files shipped with part 004.
            ConstellationRegistry.LoadFromAssets(h.Session.Sapi);
            ConstellationRecipes.LoadFromAssets(h.Session.Sapi);
            Assert.Equal(20, ConstellationRegistry.All.Count);
            Assert.Single(ConstellationRecipes.All);

            var cfg = new AnchorConfig();
            var visibility = CelestialGlyphVisibility.ForRegistry(cfg.SignatureMinMaxAltitudeDeg);
            // Requiring between one visible glyph and one fewer than the whole alphabet makes sure
            // the filter actually drops something, so the containment check below is meaningful.
            var rising = visibility.FilterVisible(0.5, cfg.AnchorGlyphAlphabet);
            Assert.InRange(rising.Count, 1, cfg.AnchorGlyphAlphabet.Length - 1);
            // A fixed seed keeps the generated signature the same on every run.
            var gen = new AnchorSignatureGenerator(visibility, new Random(3));
            Assert.True(gen.TryGenerate(0.5, null, cfg, null, out var sig, out _));
            Assert.All(AnchorSignatureFormat.Split(sig), g => Assert.Contains(g, rising));
            // A predicate that returns true for every candidate leaves nothing to pick, so
            // generation fails and reports the exhaustion reason instead of a signature.
            Assert.False(gen.TryGenerate(0.5, null, cfg, _ => true, out _, out var reason));
            Assert.Equal("local signature space exhausted", reason);
        }

        [Fact]
        public void AnchorRegistryKeepsDestroyedRecordsAndSurvivesTheSave()
        {
            var reg = new AnchorNetworkRegistry();
            Assert.Equal(AnchorNetworkRegistry.PlacementOutcome.New, reg.RegisterPlacement("a-b-c-d", 0, 110, 0, "p1", "", 1, 1, out _));
            reg.RegisterPlacement("e-f-g-h", 30, 110, 40, "p1", "", 2, 1, out _);
            // The two anchors sit at (0, 0) and (30, 40) in x and z, which are 50 apart, so a
            // radius of 25 is half that span.
            Assert.Equal(25, reg.GetNetworkGeometry("p1").Radius, 6);
            Assert.True(reg.TryMarkDestroyedAt(0, 110, 0, ruined: true, out _));
            // A second destroy at the same position returns false, so a record is marked destroyed
            // only once.
            Assert.False(reg.TryMarkDestroyedAt(0, 110, 0, ruined: true, out _));

            var loaded = new AnchorNetworkRegistry();
            // Serializing and deserializing the snapshot stands in for a save and reload.
            loaded.LoadSnapshot(SerializerUtil.Deserialize<AnchorRegistrySnapshot>(SerializerUtil.Serialize(reg.ToSnapshot())));
            Assert.Equal(1, loaded.CountPlaced("p1"));
            // One anchor is still placed after the destroy, while the peak keeps the earlier count
            // of 2.
            Assert.Equal(2, loaded.PeakSinceClean("p1"));
            // Re-placing the destroyed signature reactivates the old record, which keeps its first
            // owner even though "p2" places it.
            Assert.Equal(AnchorNetworkRegistry.PlacementOutcome.Reactivated, loaded.RegisterPlacement("a-b-c-d", 5, 110, 5, "p2", "", 1, 9, out var rec));
            Assert.Equal("p1", rec.OwnerUid);
        }

        [Fact]
        public void LeyLineIntensityIsFullAtAHotspotAndFadesToNothing()
        {
            var (x, z, _) = LeyLineSystem.FindNearestHotspot(1, 500, 500, 1024, 0.75);
            // With 16 and 128 as the inner and outer distances, 10 blocks out is inside full
            // strength, and 72 is their midpoint, (72 - 16) / (128 - 16) = 0.5, which fits a
            // linear fade; 200 is past 128 and gives zero.
            Assert.Equal(1.0, LeyLineSystem.GetIntensityAt(1, x + 10, z, 1024, 16, 128, 0.75));
            Assert.Equal(0.5, LeyLineSystem.GetIntensityAt(1, x + 72, z, 1024, 16, 128, 0.75), 6);
            Assert.Equal(0.0, LeyLineSystem.GetIntensityAt(1, x + 200, z, 1024, 16, 128, 0.75));
            // Points 5 blocks off the hotspot in opposite directions must map to the same hotspot
            // key.
            Assert.Equal(LeyLineSystem.GetHotspotKey(1, x + 5, z - 5, 1024, 0.75), LeyLineSystem.GetHotspotKey(1, x - 5, z + 5, 1024, 0.75));
        }
    }
}
