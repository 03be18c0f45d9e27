/*
 * Exercises battle totems, the totem altar, ward idols and spirit journeys of part 004 through
 * host command lines, each test on a freshly booted host with DevMode on. Most tests place blocks,
 * look at them and use or break them, wait, then assert on the text replies of /ra totem, /ra idol
 * and /ra sj. Some reach into the session directly: one saves the altar's block entity to a tree
 * and rebuilds it, the rite tests read the vertex order from JourneyManager, and the seek test
 * swaps map region climate data. Order matters inside a test: the altar is set up and left waiting
 * before priming, and a totem is deployed before it is drained or consecrated.
 */
using Vintagestory.API.Datastructures;
using Vintagestory.Common;
using Xunit;

namespace Tests
{
    /// <summary>Battle totems, the totem altar and spirit journeys, run from host lines with the dev commands on.</summary>
    public class Part004TotemAltarTests
    {
        /// <summary>
        /// Loads only part 004 with DevMode on, so the /ra totem, /ra idol and /ra sj commands are
        /// there.
        /// </summary>
        static TestHost Boot() => TestHost.WithModConfig(new[] { "004" }, null, ("rentevo.json", "{\"DevMode\": true}"));

        [Fact]
        public void PlacedTotemDeploysItsAuraAndIsDrainedAndRecharged()
        {
            var h = Boot();
            // An unknown tier name is refused before anything is given.
            Assert.Contains("Unknown tier 'legendary'", h.Run("/ra totem give ironfang legendary"));
            // The aura sweep buffs the player; the boundary ring ticks every 3 s while the player stands inside.
            h.Run("/ra totem give", "place game:rock-granite 2 110 2", "look 2 110 2", "use", "wait 4");
            // Nothing has drained it yet, so the totem is full at 100 of 100 and at the novice
            // tier it was given at.
            Assert.Contains("ironfang at (2,111,2) tier=novice charge=100.0/100", h.Run("/ra totem info"));
            Assert.Contains("ra-totem-ironfang = 0.2000", h.Run("/ra totem stats"));
            Assert.Contains("Weighted Resonance: 1.00", h.Run("/ra totem resonance"));
            // Drain 30 takes 100 to 70. Drain with no amount takes 10, from 70 to 60. Charge with
            // no amount then fills it back to 100.
            Assert.Contains("100.0 -> 70.0", h.Run("/ra totem drain 30"));
            Assert.Contains("70.0 -> 60.0", h.Run("/ra totem drain"));
            h.Run("/ra totem charge");
            Assert.Contains("charge=100.0/100", h.Run("/ra totem info"));
            h.Run("/ra totem mastery set ironfang skilled");
            Assert.Contains("ironfang tier=skilled", h.Run("/ra totem mastery list"));
        }

        [Fact]
        public void ASecondTotemOfATypeReplacesTheFirstAndThreeTypesHitTheSoftCap()
        {
            var h = Boot();
            // Gives a totem, places granite at (x, 110, z), looks at it and uses the totem on it,
            // so the totem stands at y 111. Returns the host's reply to those lines.
            string Deploy(string give, int x, int z) => h.Run(give, $"place game:rock-granite {x} 110 {z}", $"look {x} 110 {z}", "use");
            Deploy("/ra totem give", 2, 2);
            // A second ironfang at (5, 2) leaves a single deployed ironfang, now at (5, 111, 2):
            // the first is replaced, not joined.
            Deploy("/ra totem give", 5, 2);
            Assert.Contains("Deployed totems (1):\n  ironfang at (5,111,2)", h.Run("/ra totem info"));
            // Once ironfang, stoneshear and timbersaw all stand, the third deploy reports three
            // active totems and resonance reports the soft cap.
            Deploy("/ra totem give stoneshear", 2, 5);
            Assert.Contains("You now have 3 active totems", Deploy("/ra totem give timbersaw skilled", 5, 5));
            Assert.Contains("Soft-cap ACTIVE", h.Run("/ra totem resonance"));
        }

        [Fact]
        public void MiningInAStoneshearAuraDrainsItAndLeavingTheAuraEndsTheBuff()
        {
            var h = Boot();
            h.Run("/ra totem give stoneshear", "place game:rock-granite 2 110 2", "look 2 110 2", "use");
            // Breaking one granite block inside the stoneshear aura costs 0.2 charge, from 100 to
            // 99.8.
            Assert.Contains("charge=99.8/100", h.Run("place game:rock-granite 3 110 3", "look 3 110 3", "break", "/ra totem info"));
            Assert.Contains("ra-totem-stoneshear", h.Run("wait 2", "/ra totem stats"));
            // The buff lingers for the 4 s grace (real seconds) after leaving the aura.
            Assert.Contains("ra-totem-stoneshear", h.Run("tp 100.5 111 100.5", "wait 3", "/ra totem stats"));
            // Two more seconds make 5 s outside the aura, past the 4 s grace, so the buff is gone.
            Assert.DoesNotContain("ra-totem-stoneshear", h.Run("wait 2", "/ra totem stats"));
        }

        [Fact]
        public void AltarSetupReadiesTheNearestDiasAndItsRitesStart()
        {
            var h = Boot();
            // Preview accepts only 1 to 15, so 16 is refused with the range.
            Assert.Contains("between 1 and 15", h.Run("/ra totem pentagram preview 16"));
            // Before setup there is no dias near the origin.
            Assert.Contains("No altar dias found", h.Run("tp 0.5 111 0.5", "/ra totem altar status"));
            // Setup places all five vertices. Status then shows the dias at (0, 111, 0) at tier
            // NoviceReady.
            Assert.Contains("Vertices placed: 5/5", h.Run("/ra totem altar setup"));
            string status = h.Run("/ra totem altar status");
            Assert.Contains("Position: (0, 111, 0)", status);
            Assert.Contains("Tier: NoviceReady", status);
            Assert.Contains("Barrier activated at (0,111,0)", h.Run("/ra totem altar barrier on"));
            // "up" is not a barrier action; only the "on" above is accepted.
            Assert.Contains("Unknown action 'up'", h.Run("/ra totem altar barrier up"));
            // With no totem set beside the altar, recharge fails once the player has sat for 21 s.
            Assert.Contains("No totem stood beside the altar", h.Run("/ra totem altar recharge novice", "sit on", "wait 21"));
            // Consecrate master starts a rite. A second consecrate while it runs is refused.
            Assert.Contains("Phase: RitualActive", h.Run("/ra totem altar consecrate master", "/ra totem altar status"));
            Assert.Contains("already active", h.Run("/ra totem altar consecrate novice"));
        }

        [Fact]
        public void AReloadedDormantAltarPrimesAndTransformsItsFloor()
        {
            var h = Boot();
            // Setup is followed by the same 21 s wait the other altar tests use before priming.
            h.Run("tp 0.5 111 0.5", "/ra totem altar setup", "wait 21");
            // The dias is saved and loaded again, as after a restart.
            var acc = h.Session.Sapi.server.Accessor;
            var pos = new Vintagestory.API.MathTools.BlockPos(0, 111, 0);
            var tree = new TreeAttribute();
            // The block entity's state is written to a tree and the entity is unloaded. A new
            // block entity of the same class is then created at that spot, filled from the tree
            // and initialized with the server API.
            acc.GetBlockEntity(pos).ToTreeAttributes(tree);
            acc.GetBlockEntity(pos).OnBlockUnloaded();
            var loaded = acc.CreateBlockEntity(acc.GetBlock(pos).EntityClass, pos);
            loaded.FromTreeAttributes(tree, h.Session.Sapi.server);
            loaded.Initialize(h.Session.Sapi);
            // After prime and 2 s, status must show the Primed phase along with the transformation
            // start message.
            var primed = h.Run("/ra totem altar prime", "wait 2", "/ra totem altar status");
            Assert.Contains("Phase: Primed", primed);
            Assert.Contains("Animated altar transformation started", primed);
        }

        [Fact]
        public void AltarFilledByHandThenTransformedKeepsItsVertices()
        {
            var h = Boot();
            h.Run("tp 0.5 111 0.5", "/ra totem altar prep");
            // After prep, fill places 225 blocks. Transform then converts them, and vertices can
            // still place all five dias blocks afterwards.
            Assert.Contains("Placed: 225", h.Run("/ra totem altar fill"));
            Assert.Contains("Transformed blocks:", h.Run("/ra totem altar transform"));
            Assert.Contains("Placed 5/5 vertex dias blocks", h.Run("/ra totem altar vertices"));
        }

        [Fact]
        public void LastSandBlockPlacedByHandCompletesTheWatchedFloor()
        {
            var h = Boot();
            // After prep, the altar watches its floor.
            Assert.Contains("Tier: Watching", h.Run("tp 0.5 111 0.5", "/ra totem altar prep", "/ra totem altar status"));
            // Placing sand at (7, 110, 7) by hand and waiting 20 s completes the floor and lifts
            // the altar to NoviceReady.
            Assert.Contains("Tier: NoviceReady", h.Run("place game:sand-chalk 7 110 7", "wait 20", "/ra totem altar status"));
        }

        [Fact]
        public void FillLaysTheWholeWatchedFloorOfAClearedAltar()
        {
            var h = Boot();
            // Reset clears the prepared altar. Fill lays the whole floor and vertices places the
            // dias, and within 31 s the transformation starts with no further command.
            h.Run("tp 0.5 111 0.5", "/ra totem altar prep", "/ra totem altar reset", "/ra totem altar fill", "/ra totem altar vertices");
            Assert.Contains("Animated altar transformation started", h.Run("wait 31"));
        }

        [Fact]
        public void GemsChargedAtTheVerticesAndPhosphoriteAtACrossingConsecrateTheTotem()
        {
            var h = Boot();
            // The altar is set up and primed. An ironfang totem is placed at (1, 110, 0) beside it
            // and drained to 50, so the consecration's refill shows.
            h.Run("tp 0.5 111 0.5", "/ra totem altar setup", "wait 21", "/ra totem altar prime", "wait 2");
            h.Run("/ra totem give", "look 1 110 0", "use", "/ra totem drain 50");
            // vertices[i] is the position of altar vertex i + 1, and gems[i] is the gem set into
            // it.
            var vertices = new[] { "7 111 -1", "3 111 6", "-5 111 5", "-6 111 -4", "2 111 -7" };
            var gems = new[] { "diamond", "emerald", "ruby", "peridot", "olivine" };
            // Setting a diamond into the first two vertices is refused on the second, so each gem
            // type can sit in one vertex only.
            Assert.Contains("Each vertex must hold a unique gem", h.Run("hold game:gem-diamond", "look " + vertices[0], "use", "hold game:gem-diamond", "look " + vertices[1], "use"));
            // The loop starts at 1 because the first vertex already holds the diamond.
            for (int i = 1; i < 5; i++) h.Run("hold game:gem-" + gems[i], "look " + vertices[i], "use");
            Assert.Contains("Phase: AwaitingSit", h.Run("/ra totem altar status"));
            // Phosphorite at the crossing (-1, 110, 3), used before the vertices are woken, finds
            // the rite dormant.
            Assert.Contains("dormant", h.Run("hold rentevo:powderedphosphorite 2", "look -1 110 3", "use"));
            h.Run("hold game:gear-temporal 5");
            // Holding temporal gears, the player uses the vertices in ironfang's order. The
            // sequence holds 1-based vertex numbers, hence n - 1.
            foreach (int n in RenteVo.RenteVoModSystem.JourneyManager.Sequences.GetSequence("ironfang")) h.Run("look " + vertices[n - 1], "use");
            Assert.Contains("The ironfang totem is consecrated.", h.Run("hold rentevo:powderedphosphorite 2", "look -1 110 3", "use"));
            // Consecration refills the totem from 50 to 100.
            Assert.Contains("charge=100.0/100", h.Run("/ra totem info"));
        }

        [Fact]
        public void TheJourneyScrollShowsTheVertexOrderAndTheRiteRefusesAnotherOrder()
        {
            var h = Boot();
            // Ironfang is advanced to stage 5 and its journey scroll is read, which opens a GUI.
            // Its text must hold the vertex order joined by arrows.
            h.Run("/ra sj advance ironfang 5", "/ra givescroll ironfang-journey", "use", "wait 1");
            int[] order = RenteVo.RenteVoModSystem.JourneyManager.Sequences.GetSequence("ironfang");
            Assert.Contains(string.Join("  →  ", order), h.Run("gui"));
            h.Run("hold nothing", "tp 0.5 111 0.5", "/ra totem altar setup", "wait 21", "/ra totem altar prime", "wait 2", "/ra totem give", "look 1 110 0", "use");
            var vertices = new[] { "7 111 -1", "3 111 6", "-5 111 5", "-6 111 -4", "2 111 -7" };
            var gems = new[] { "diamond", "emerald", "ruby", "peridot", "olivine" };
            for (int i = 0; i < 5; i++) h.Run("hold game:gem-" + gems[i], "look " + vertices[i], "use");
            // wrong is the vertex after order[0], wrapping 5 to 1. For example, order[0] = 3 gives
            // 4 and order[0] = 5 gives 1, so it is never the vertex expected first.
            int wrong = order[0] % 5 + 1;
            // Using it first is refused as out of turn. The right order afterwards still
            // consecrates, so one wrong touch does not end the rite.
            Assert.Contains($"Vertex {wrong} answers out of turn", h.Run("hold game:gear-temporal 6", "look " + vertices[wrong - 1], "use"));
            foreach (int n in order) h.Run("look " + vertices[n - 1], "use");
            Assert.Contains("The ironfang totem is consecrated.", h.Run("hold rentevo:powderedphosphorite 2", "look -1 110 3", "use"));
        }

        [Fact]
        public void WardIdolSquareRaisesAZoneThatGreetsAndGoesIntoGraceWhenACornerBreaks()
        {
            var h = Boot();
            // The formation raised at the origin greets the player inside it. Moving to (40.5,
            // 111, 40.5) reports leaving, and breaking the corner idol at (3, 111, 3) puts the
            // zone into grace.
            Assert.Contains("You enter a warded place", h.Run("tp 0.5 111 0.5", "/ra idol formation madness-ward-idol novice 5", "wait 1"));
            Assert.Contains("You leave the ward's protection", h.Run("tp 40.5 111 40.5", "wait 1"));
            Assert.Contains("status=GRACE", h.Run("look 3 111 3", "break", "/ra idol zones"));
        }

        [Fact]
        public void SpiritJourneyAdvancesEvaluatesAndHints()
        {
            var h = Boot();
            // The first advance only discovers the journey at stage 1, and the second moves it to
            // 2. Stage 9 is outside 1 to 5.
            Assert.Contains("Discovered ironfang. Current stage: 1", h.Run("/ra sj advance ironfang"));
            Assert.Contains("Advanced ironfang to stage 2/5", h.Run("/ra sj advance ironfang"));
            Assert.Contains("Stage must be 1-5. Got: 9.", h.Run("/ra sj advance ironfang 9"));
            // The temperature condition fails under the default climate and passes once the
            // climate is -10.
            Assert.Contains("[FAIL] Temperature", h.Run("/ra sj evaluate ironfang"));
            Assert.Contains("[PASS] Temperature", h.Run("climate -10", "/ra sj evaluate ironfang"));
            Assert.Contains("BlockLight in [0, 4]", h.Run("/ra sj conditions ironfang 3"));
            Assert.Contains("Something stirs at the edge of your awareness", h.Run("/ra sj hint ironfang 2 1"));
            Assert.Contains("/ra sj prime ironfang 2", h.Run("/ra sj recipe ironfang 2"));
            Assert.Contains("Reset ironfang journey", h.Run("/ra sj reset ironfang"));
            Assert.Contains("Result: PASS", h.Run("/ra sj simulate ironfang 2"));
            Assert.Contains("Unknown totem type 'bogus'", h.Run("/ra sj reset bogus"));
        }

        [Fact]
        public void MiningStoneAfterReadingTheJourneyScrollAdvancesTheJourney()
        {
            var h = Boot();
            // The cooldown is set to 0 so no clue is held back by time. Discover followed by use
            // reads the stoneshear scroll.
            h.Run("/ra configset ClueAdvancementCooldownHours 0", "/ra sj discover stoneshear", "use", "wait 1");
            // Each pass places granite at (1, 110, 1), waits, breaks it and waits again, so two
            // stones are mined.
            for (int i = 0; i < 2; i++) h.Run("place game:rock-granite 1 110 1", "look 1 110 1", "wait 2", "break", "wait 1");
            // The second stone counts for nothing: the stage-1 probe counts only on stage 1.
            Assert.Contains("stoneshear-journey  stage 1/5", h.Run("/ra clueprogress"));
            Assert.Contains("Current stage: 2 of 5", h.Run("/ra sj status stoneshear"));
        }

        [Fact]
        public void StageProbesAddTheirDamageConditionsAndDimmersPassOnAnyCondition()
        {
            var h = Boot();
            // One advance of fletchwind followed by evaluating stage 1 passes the full-health
            // condition for a fresh player.
            Assert.Contains("[PASS] Health at least 100%", h.Run("/ra sj advance fletchwind", "/ra sj evaluate fletchwind 1"));
            Assert.Contains("3. Health at most 99%", h.Run("/ra sj conditions barkskin 3"));
            // Barkskin stage 3 asks rainfall (met) and sitting (not met): as dimmers the stage passes.
            var def = RenteVo.Totem.SpiritJourneyDefinitionFactory.BuildStageDefinition("barkskin", 2, conditionsAreDimmers: true);
            // The evaluator is called directly on the server player's entity. AllPassed together
            // with one recorded failure shows failures are still listed but do not fail a dimmer
            // stage.
            var result = RenteVo.Totem.SpiritJourneyEvaluator.Evaluate(h.Session.ServerPlayer.Entity, h.Session.Sapi.World, def);
            Assert.True(result.AllPassed && result.Failures.Count == 1);
        }

        [Fact]
        public void LookTurnsThePlayerToFaceWestAndSitSeatsIt()
        {
            var h = Boot();
            // Looking at (-5, 111, 0) from (0.5, 111, 0.5) turns the player toward negative x,
            // which the evaluator takes as west.
            Assert.Contains("[PASS] Facing west", h.Run("tp 0.5 111 0.5", "/ra sj advance fletchwind 2", "look -5 111 0", "/ra sj evaluate fletchwind 2"));
            Assert.Contains("[PASS] Player is sitting", h.Run("sit on", "/ra sj advance stoneshear 2", "/ra sj evaluate stoneshear 2"));
        }

        [Fact]
        public void RechargeCompletesAfterSittingAtTheDiasAndEarnsAMasteryCredit()
        {
            var h = Boot();
            h.Run("tp 0.5 111 0.5", "/ra totem altar setup", "wait 21", "/ra totem give", "look 1 110 0", "use", "/ra totem drain 50");
            // Recharge without sitting leaves the totem at 50 after 21 s.
            Assert.Contains("charge=50.0/100", h.Run("/ra totem altar recharge novice", "wait 21", "/ra totem info"));
            // Sitting and 21 s more complete the recharge, which adds one mastery credit.
            Assert.Contains("The totem is recharged.", h.Run("sit on", "wait 21"));
            Assert.Contains("ironfang tier=novice credits=1", h.Run("/ra totem mastery list"));
        }

        [Fact]
        public void IdolSetupPlacesFourCarvedIdolsAndMaterialsGiveTheCopperTools()
        {
            var h = Boot();
            // Setup carves on the granite block the player looks at and reports four novice idols.
            Assert.Contains("Idols: 4 at novice quality", h.Run("place game:rock-granite 0 110 3", "look 0 110 3", "/ra idol setup novice"));
            // Materials hands out copper tools: the reply lists a hammer, and the inventory shows
            // a copper chisel in hotbar slot 0.
            Assert.Contains("+ 1 copper hammer", h.Run("/ra idol materials"));
            Assert.Contains("hotbar 0*: 1x game:chisel-copper", h.Run("inv"));
        }

        [Fact]
        public void SeekPicksTheRegionWhoseClimateMeetsTheStageAndGoesThere()
        {
            var h = Boot();
            // The server's map regions are keyed by region coordinates. Two entries are replaced
            // below to give two regions different climates.
            var regions = h.Session.Sapi.server.MapRegions;
            // The stand-in world's regions around the player carry the climate the host sets.
            Assert.Contains("(0/1 conditions)", h.Run("/ra sj seek ironfang 2"));
            Assert.Contains("(1/1 conditions)", h.Run("climate -10", "/ra sj seek ironfang 2"));
            Assert.Equal(256.0, h.Session.ServerPlayer.Entity.Pos.X);
            h.Run("climate 15");
            // Temperature byte 230 is about 34 C, byte 40 about -11 C (stage 2 wants 5 C or less).
            regions[(0, 0)] = new MapRegion { ClimateMap = new IntDataMap2D { Size = 1, Data = new[] { 230 << 16 } } };
            regions[(3, 0)] = new MapRegion { ClimateMap = new IntDataMap2D { Size = 1, Data = new[] { 40 << 16 } } };
            string seek = h.Run("/ra sj seek ironfang 2");
            Assert.Contains("(1/1 conditions)", seek);
            // Only region (3, 0) is cold enough now, so seek lands at x 1792, which is 256 + 3 ×
            // 512, the same offset into region (3, 0) as 256 into region (0, 0).
            Assert.Equal(1792.0, h.Session.ServerPlayer.Entity.Pos.X);
        }
    }
}
