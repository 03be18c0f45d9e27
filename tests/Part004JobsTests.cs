/*
 * Tests of waygate anchors, the sky year, journey scrolls, astral triggers, witnesses, the
 * survival kit and the drifter loot clue. Each test boots a host with DevMode on and checks the
 * text that /ra commands and host lines reply with.
 */
using Xunit;

namespace Tests
{
    /// <summary>Jobs of 004 run from host lines, with the dev commands on (DevMode in the mod config).</summary>
    public class Part004JobsTests
    {
        /// <summary>
        /// The whole rentevo.json text is passed in, so a test can add options beside DevMode.
        /// </summary>
        static TestHost Boot(string config = "{\"DevMode\": true}") => TestHost.WithModConfig(new[] { "004" }, null, ("rentevo.json", config));

        [Fact]
        public void SpawnedWaygateIdolPlacesARegisteredAnchorThatIsSaved()
        {
            var h = Boot();
            Assert.Contains("Spawned master Waygate anchor", h.Run("/ra anchor spawn"));
            // The spawned anchor idol is used on the granite top at 5 1 5, so it stands one block
            // up at 5 2 5.
            string list = h.Run("place game:rockpolished-granite 5 1 5", "tp 5.5 2 7.5", "look 5 1 5", "use", "/ra anchor list");
            Assert.Contains("live @(5,2,5)", list);
            Assert.Contains("Anchor signature:", h.Run("look 5 2 5", "info"));
            // Saving writes the anchor registry, which the save reply names.
            Assert.Contains("rentevo:anchorregistry", h.Run("save"));
        }

        [Fact]
        public void SkyYearFindsTheSeasonsDaysAndFollowsThePlayersLatitude()
        {
            var h = Boot();
            string here = h.Run("/ra sky year");
            Assert.Contains("Darkest day (day 98)", here);
            Assert.Contains("Equinox (day 17)", here);
            Assert.Contains("Brightest day (day 44)", here);
            // Far south at z −9000 the latitude changes enough that the brightest day becomes a
            // midnight sun.
            Assert.Contains("Brightest day (day 44) MIDNIGHT SUN", h.Run("tp 0 111 -9000", "/ra sky year"));
        }

        [Fact]
        public void ReadingAJourneyScrollOpensItAndStartsTheJourney()
        {
            var h = Boot();
            h.Run("/ra sj discover ironfang", "use", "wait 0.2");
            Assert.Contains("Discovery: YES", h.Run("/ra sj status ironfang"));
            Assert.Contains("The Ironfang Journey", h.Run("gui"));
        }

        [Fact]
        public void AstralTriggerAnswerIsDeliveredAtDuskAndWitnessedAndTheSurvivalKitGivesItsTools()
        {
            var h = Boot();
            Assert.Contains("Banked Minor answer for pool 'temporal'", h.Run("/ra sky triggers trip temporal-gear"));
            // The long wait runs the clock past dusk, when the banked answer is reported
            // delivered.
            Assert.Contains("DELIVERED tonight", h.Run("wait 900", "/ra sky triggers pending"));
            Assert.Contains("Simulated witness for '", h.Run("/ra witness sim"));
            // One simulated witness lifts the store to rung 2.
            Assert.Contains("rung 2 (Marked), witnesses 1", h.Run("/ra witnessstore dump"));
            Assert.Contains("3 given", h.Run("/ra survivalkit"));
        }

        [Fact]
        public void WhatAButcheredDrifterYieldsCountsTowardTheDrifterLootClue()
        {
            // The extra drop code lets raw red meat count as a qualifying drop.
            var h = Boot("{\"DevMode\": true, \"DrifterLootExtraQualifyingDropCodes\": [\"redmeat\"]}");
            var sapi = h.Session.Sapi;
            var player = h.Session.ServerPlayer;
            // Progression is reset before the items scroll is read, so the clue starts counting
            // from nothing.
            h.Run("/ra resetprogression", "/ra givescroll madness-items", "use");
            // The drifter is built in memory and never spawned; its kill is reported to the probe
            // manager by hand.
            var corpse = new Vintagestory.API.Common.EntityAgent { Code = new Vintagestory.API.Common.AssetLocation("game:drifter-normal"), World = sapi.World, Api = sapi };
            corpse.Pos.SetPos(player.Entity.Pos.XYZ);
            RenteVo.RenteVoModSystem.ProbeManager.OnEntityKilled(player, corpse);
            var harvest = new Vintagestory.GameContent.EntityBehaviorHarvestable(corpse);
            harvest.Inventory[0].Itemstack = new Vintagestory.API.Common.ItemStack(sapi.World.GetItem(new Vintagestory.API.Common.AssetLocation("game:redmeat-raw")));
            // Raw red meat in the first harvest slot yields one qualifying pickup of the two
            // required.
            harvest.GenerateDrops(player);
            Assert.Contains("Qualifying pickups: 1 / 2", h.Run("/ra probe status madness-items"));
        }
    }
}
