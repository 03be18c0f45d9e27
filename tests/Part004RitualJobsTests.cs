// Part 004 (RenteVo) clues, rituals, ley lines and drops, run through the start as the program joins it:
// the /ra dev commands (DevMode in the mod config), host lines and the handlers the start wires.
using System.Collections.Generic;
using System.Linq;
using RenteVo;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives part 004 through TestHost the way a player would: most tests boot with a mod config,
    /// send chat-style and /ra dev commands through Run, and check the text that comes back, the
    /// client GUI dump, the log in All, or live session state. Boot and BootAtChamberAtDusk build
    /// the shared starting states. Some tests change server objects directly, such as the player's
    /// temporal stability behaviour or the rift table, to set conditions no command reaches.
    /// Config, ClueProgression, ClueCache and RitualNet are static on RenteVoModSystem, so tests
    /// read them after the host has started.
    /// </summary>
    public class Part004RitualJobsTests
    {
        /// <summary>
        /// Builds rentevo.json by placing the config fragment after the DevMode entry and before
        /// the closing brace, so every fragment must begin with a comma, as in ",
        /// \"VerboseLogging\": true".
        /// </summary>
        static TestHost Boot(string config = "", string clientPrefs = null)
        {
            var configs = new List<(string, string)> { ("rentevo.json", "{\"DevMode\": true" + config + "}") };
            // The client prefs file is written only when a test passes prefs, as the ley-line test
            // does to turn the entry vignette on.
            if (clientPrefs != null) configs.Add(("rentevo-client.json", clientPrefs));
            return TestHost.WithModConfig(new[] { "004" }, null, configs.ToArray());
        }

        [Fact]
        public void EachWiredSourceDropsAScrollWhenItsEventHappens()
        {
            // Every chance is 1, so each source drops on its first event; the drifter is the only
            // eligible mob.
            var h = Boot(", \"BlueprintDropChance\": 1, \"EligibleMobEntityCodes\": [\"game:drifter-normal\"], \"FallDamageDropChance\": 1, \"PlayerDeathDropChance\": 1, " +
                "\"TranslocatorDropChance\": 1, \"LightningDropChance\": 1, \"StormSurvivalDropChance\": 1, \"RuinProximityDropChance\": 1, \"DepthMilestoneDropChance\": 1");
            // The kill happens at y 5, and then the player moves back to y 111 so the next step
            // has room to fall.
            Assert.Contains("The creature dropped a scroll.", h.Run("tp 3 5 3", "kill game:drifter-normal", "tp 0.5 111 0.5"));
            // One 40-block fall produces two scroll messages, and so two scrolls.
            string fall = h.Run("fall 40");
            Assert.Contains("Your fall shakes a scroll loose from the ground.", fall);
            Assert.Contains("A scroll slips from the dark as you fall.", fall);
            // A translocator is placed and targeted, and translocate moves the player to 50 111
            // 50, beside where the lightning strikes next.
            Assert.Contains("A scroll comes through the translocator with you.", h.Run("place game:statictranslocator 3 111 3", "look 3 111 3", "translocate 50 111 50"));
            Assert.Contains("Where the lightning struck, a scorched scroll lies in the ash.", h.Run("lightning 52 111 50"));
            // The scroll appears only after the storm is switched off and more time passes.
            Assert.Contains("The storm has passed, and left a scroll behind.", h.Run("storm on", "wait 1.5", "storm off", "wait 1.5"));
            // The ruin box spans 45..60, 100..120, 45..60, which holds the player at 50, 111, 50;
            // the wait lets the proximity check run.
            Assert.Contains("Among the ruins lies an old scroll.", h.Run("structure ruin-tower 45 100 45 60 120 60", "wait 3.1"));
            Assert.Contains("So deep down, a scroll lies in the rubble.", h.Run("tp 3 70 3", "wait 2.1"));
            // Eight drops in all: mob, two from the fall, translocator, lightning, storm, ruin and
            // depth, each an EntityItem whose code path is ritual-scroll.
            Assert.Equal(8, h.Session.Sapi.server.Entities.Values.OfType<EntityItem>().Count(e => e.Itemstack?.Collectible.Code.Path == "ritual-scroll"));
        }

        [Fact]
        public void MiningDeepAdvancesTheSealedRoomClueOnlyWithThePlayerDownThere()
        {
            var h = Boot();
            // The scroll is given and read before probe prime, and prime leaves the counter close
            // enough that one broken granite block at y 5 reaches 200 / 200.
            h.Run("/ra givescroll madness-chamber", "use 1", "/ra probe prime madness-chamber", "place game:rock-granite 0 5 0", "look 0 5 0", "break");
            // The count is reached, but the player stands above the depth line.
            Assert.Contains("Blocks mined: 200 / 200", h.Run("wait 2.1", "/ra probe status madness-chamber"));
            // No action stage is recorded, so the count alone does not advance the clue.
            Assert.Contains("Action stages:     0", h.Run("/ra clueprogress madness-chamber"));
            // After a reset and a fresh prime, the player stands at y 6 right by the block, so the
            // break happens down at depth.
            h.Run("/ra probe reset madness-chamber", "/ra probe prime madness-chamber", "place game:rock-granite 0 5 0", "tp 1 6 1", "look 0 5 0");
            string advance = h.Run("break");
            Assert.Contains("One of your scrolls reveals more.", advance);
            // Reading the scroll again shows the next stage's text in the GUI dump.
            Assert.Contains("Seal the chamber with stone alone", h.Run("use 1", "wait 0.2", "gui"));
            // The advance puts the ritual on cooldown.
            Assert.Contains("Ritual cooldown:   ACTIVE", h.Run("/ra clueprogress madness-chamber"));
        }

        [Fact]
        public void FallingStabilityReadingInDangerAndRiftExposureAdvanceTheirClues()
        {
            var h = Boot();
            // Stability is changed on this behaviour directly, not by command.
            var stability = h.Session.ServerPlayer.Entity.GetBehavior<EntityBehaviorTemporalStabilityAffected>();
            h.Run("/ra givescroll madness-purpose", "use 1", "/ra probe prime madness-purpose");
            // With stability not changing, 240 seconds pass without an advance.
            Assert.DoesNotContain("One of your scrolls reveals more.", h.Run("wait 240"));
            // A negative velocity makes stability fall, and 460 more seconds of that move
            // madness-purpose to stage 1 of 2.
            stability.TempStabChangeVelocity = -0.0015;
            Assert.Contains("One of your scrolls reveals more.", h.Run("wait 460"));
            Assert.Contains("madness-purpose  stage 1/2", h.Run("/ra clueprogress"));

            // The ritual is reset so the next clue starts fresh, and the hand is emptied before
            // the new scroll is given.
            h.Run("/ra resetprogression madness-consecration", "hold nothing", "/ra givescroll madness-actions", "tp 0 20 0");
            // With stability held at 0.05 and no longer falling, reading the madness-actions
            // scroll advances it at once.
            stability.TempStabChangeVelocity = 0; stability.OwnStability = 0.05;
            Assert.Contains("One of your scrolls reveals more.", h.Run("use 1"));

            // Standing by a rift with the stability low, continuously.
            h.Session.Sapi.ModLoader.GetModSystem<ModSystemRifts>().riftsById[1] = new Rift { RiftId = 1, Position = new Vec3d(1, 20, 0), Size = 1 };
            // The rift sits 1 block east of the player at 0 20 0, which the survey reports.
            h.Run("/ra resetprogression madness-consecration", "hold nothing", "/ra givescroll madness-outcome", "use 1");
            Assert.Contains("\"The nearest rift is 1 blocks away.\"", h.Run("/ra cluesurvey madness-outcome"));
            // Stability is raised to 0.5 before the 7-second wait, and the clue still advances
            // beside the rift.
            stability.OwnStability = 0.5;
            Assert.Contains("One of your scrolls reveals more.", h.Run("wait 7"));
        }

        [Fact]
        public void ARiftSpawnedWhereAnotherDiedCountsForRiftExposure()
        {
            var h = Boot();
            var rifts = h.Session.Sapi.ModLoader.GetModSystem<ModSystemRifts>().riftsById;
            // The first rift is 300 blocks away, so at the start no rift is near the player.
            rifts[1] = new Rift { RiftId = 1, Position = new Vec3d(300, 20, 0), Size = 1 };
            h.Session.ServerPlayer.Entity.GetBehavior<EntityBehaviorTemporalStabilityAffected>().OwnStability = 0.05;
            // Two seconds pass with only the far rift before it is replaced.
            h.Run("tp 0 20 0", "/ra givescroll madness-outcome", "use 1", "wait 2");
            // The far rift dies and one spawns beside the player; the count stays one.
            rifts.Remove(1);
            rifts[2] = new Rift { RiftId = 2, Position = new Vec3d(1, 20, 0), Size = 1 };
            // The clue advances 7 seconds after the rift with the new id appears beside the
            // player.
            Assert.Contains("One of your scrolls reveals more.", h.Run("wait 7"));
        }

        [Fact]
        public void TheSecondSealOpensOnlyWhenSixSiblingCluesReachTheirLastStage()
        {
            var h = Boot();
            // Only madness-chamber is forced to stage 2, so the probe reports 1 of the 6 siblings
            // needed.
            h.Run("/ra giveall madness scrolls", "/ra setcluestage madness-chamber 2");
            Assert.Contains("madness-stage2  stage 0/2  passive=0  action=0  probe=1/6 clues at stage 2+", h.Run("wait 2.1", "/ra clueprogress"));
            // Priming stage2 maxes the six siblings, the next tick advances it to stage 1, and it
            // then waits on a ward-idol pattern.
            Assert.Contains("Maxed 6 sibling clues", h.Run("/ra probe prime madness-stage2"));
            Assert.Contains("One of your scrolls reveals more.", h.Run("wait 2.1"));
            Assert.Contains("madness-stage2  stage 1/2  passive=0  action=1  probe=awaiting ward-idol pattern", h.Run("/ra clueprogress"));
        }

        [Fact]
        public void ClueCommandsListSurveySetResetAndSyncTheClientCache()
        {
            var h = Boot();
            Assert.Contains("madness-purpose. What Madness Buys [3 stage(s), tags: translocator, fall, ruins]", h.Run("/ra listclues"));
            h.Run("/ra givescroll madness-environment", "use 1");
            // The survey reports the player's height, 111 where the player stands.
            Assert.Contains("\"You stand at height 111.\"", h.Run("/ra cluesurvey madness-environment"));
            // The client asks for the same survey over RitualNet, and after a short wait its cache
            // holds a single row with the value 111.
            RenteVoModSystem.RitualNet.RequestClueSurvey("madness-environment", true);
            h.Run("wait 0.1");
            Assert.Equal(111, RenteVoModSystem.ClueSurveyCache.Get("madness-environment").Rows.Single().Value);
            // madness-environment has stages 0 to 2, so 3 is refused and 1 is accepted.
            Assert.Contains("Error: setcluestage: stage must be between 0 and 2", h.Run("/ra setcluestage madness-environment 3"));
            Assert.Contains("Set madness-environment to stage 1/2", h.Run("/ra setcluestage madness-environment 1"));
            Assert.Contains("madness-environment  stage 1/2", h.Run("/ra clueprogress"));
            Assert.Contains("Reset ritual madness-consecration (7 clue(s)", h.Run("/ra resetprogression madness-consecration"));
            Assert.Contains("(0 entries cleared)", h.Run("/ra resetscrolls"));
            h.Run("/ra givescroll madness-items");
            // The client cache is overwritten with an empty sync packet, so the ritual id read
            // afterwards has to come from the state /ra syncclues sends.
            RenteVoModSystem.ClueCache.ApplySync(new ClueStateSyncPacket());
            Assert.Contains("syncclues: sent fresh clue state packet", h.Run("/ra syncclues"));
            Assert.Equal("madness-consecration", RenteVoModSystem.ClueCache.GetClue("madness-items").RitualId);
        }

        [Fact]
        public void LeyLineCommandsFindTheHotspotAndAForcedGreenFlashReachesTheClient()
        {
            var h = Boot(clientPrefs: "{\"EnableLeyLineEntryVignette\": true}");
            var cfg = RenteVoModSystem.Config;
            // The hotspot nearest (0, 0) is computed from the world seed and the configured tile
            // size and jitter, so the printed coordinates can be matched.
            var (x, z, _) = LeyLineSystem.FindNearestHotspot(h.Session.Sapi.World.Seed, 0, 0, cfg.LeyLineTileSize, cfg.LeyLineJitter);
            Assert.Contains($"Nearest hotspot: X={(int)x}", h.Run("/ra leyline"));
            Assert.Contains($"1. ({(int)x}, {(int)z})", h.Run("/ra leylines"));
            Assert.Contains("visible pairs", h.Run("/ra leypairs"));
            Assert.Contains("fog    :", h.Run("/ra leyschedule"));
            // Entering the hotspot: the server tells the client, which shows the entry glow.
            Assert.Contains("HudLeyLineEntryGlow", h.Run($"tp {x} 111 {z}", "wait 1.1", "gui"));
            // At the hotspot itself the intensity is 1.000.
            Assert.Contains("Intensity:       1.000 (ritual-capable)", h.Run("/ra leyline"));

            GreenFlashPacket seen = null;
            // The client-side event captures the packet the server sends.
            RenteVoModSystem.RitualNet.GreenFlashReceived += p => seen = p;
            // A flash forced at given coordinates sends 100, 200 to the client and, as the next
            // check shows, leaves no cooldown entry.
            h.Run("/ra greenflash at 100 200 3");
            Assert.Equal((100, 200), ((int)seen.WorldX, (int)seen.WorldZ));
            Assert.Contains("flashstatus: no green-flash cooldowns active.", h.Run("/ra flashstatus"));
            // A plain greenflash fires at the hotspot and does record one cooldown entry.
            Assert.Contains("flash fired at hotspot", h.Run("/ra greenflash"));
            Assert.Contains("flashstatus: 1 cooldown entry", h.Run("/ra flashstatus"));
        }

        [Fact]
        public void MadnessCommandsBuildAChamberCheckItRunTheRiteAtDuskAndLockTheSite()
        {
            var h = Boot();
            var cfg = RenteVoModSystem.Config;
            var (x, z, _) = LeyLineSystem.FindNearestHotspot(h.Session.Sapi.World.Seed, 0, 0, cfg.LeyLineTileSize, cfg.LeyLineJitter);
            int bx = (int)x, bz = (int)z;
            // The 3-3-3 chamber, the lantern line and the firepit are built at the hotspot.
            Assert.Contains("Lantern line (copper/bismuth/copper) + lit firepit placed.", h.Run($"tp {bx} 111 {bz}", "/ra madness structure 3-3-3"));
            // The player is moved to 9.5, 114, 4.5 from the hotspot, inside the chamber.
            string check = h.Run($"tp {bx + 9.5} 114 {bz + 4.5}", "/ra madness check");
            Assert.Contains("[PASS] Chamber: enclosed=True", check);
            // At the start time it is not evening, so the run is refused until 700 seconds have
            // passed.
            Assert.Contains("[FAIL] Evening", check);
            Assert.Contains("Error: madness: Begin() refused", h.Run("/ra madness run"));
            Assert.Contains("madness: started 'madness-consecration'", h.Run("wait 700", "/ra madness run"));
            // The rite completes 31 seconds after it starts.
            Assert.Contains("The madness takes hold, and holds.", h.Run("wait 31"));
            // After /ra lockout, placing a block inside the chamber is refused.
            Assert.Contains("access denied", h.Run("/ra lockout", $"place game:rock-granite {bx + 9} 115 {bz + 4}"));
            // A zero dimension is rejected.
            Assert.Contains("Error: structure: expected dimensions as X-Y-Z", h.Run("/ra madness structure 0-3-3"));
        }

        [Fact]
        public void DropCommandsRollTheTablesAndHandOutTheRitualKits()
        {
            var h = Boot();
            // rolldrops samples the default table 1000 times.
            Assert.Contains("Rolled BlueprintDropTable.Default 1000 times", h.Run("/ra rolldrops"));
            Assert.Contains("madness-consecration", h.Run("/ra itemdrops game:drifter-normal"));
            Assert.Contains("Error: No drop table registered for 'game:nosuch'", h.Run("/ra itemdrops game:nosuch"));
            Assert.Contains("game:drifter-normal", h.Run("/ra listdrops"));
            // giveall hands out the 7 madness scrolls, and then 6 stacks of ritual items.
            Assert.Contains("granted 7 scroll(s)", h.Run("/ra giveall madness scrolls"));
            Assert.Contains("giveall madness ritualitems: granted 6 stacks.", h.Run("/ra giveall madness ritualitems"));
            Assert.Contains("Gave 1× Placeholder Totem.", h.Run("/ra give totem"));
            Assert.Contains("Gave 3× Powdered Phosphorite.", h.Run("/ra give phosphorite 3"));
        }

        /// <summary>
        /// Repeats the madness test's setup: the chamber at the hotspot, the player inside, and 700
        /// seconds waited so the evening check passes.
        /// </summary>
        static TestHost BootAtChamberAtDusk()
        {
            var h = Boot();
            var cfg = RenteVoModSystem.Config;
            var (x, z, _) = LeyLineSystem.FindNearestHotspot(h.Session.Sapi.World.Seed, 0, 0, cfg.LeyLineTileSize, cfg.LeyLineJitter);
            h.Run($"tp {(int)x} 111 {(int)z}", "/ra madness structure 3-3-3", $"tp {(int)x + 9.5} 114 {(int)z + 4.5}", "wait 700");
            return h;
        }

        [Fact]
        public void TheMadnessRiteKeepsToTheLeyLineCooldownAndASuccessStartsIt()
        {
            var h = BootAtChamberAtDusk();
            // With the ley line drained the rite is refused, though chamber and time are ready;
            // after a recharge it starts.
            Assert.Contains("Error: madness: Begin() refused", h.Run("/ra leydrain", "/ra madness run"));
            Assert.Contains("madness: started", h.Run("/ra leyrecharge", "/ra madness run"));
            // After the 31-second rite, the success has put the ley line on cooldown and no ritual
            // host remains nearby.
            string check = h.Run("wait 31", "/ra madness check");
            Assert.Contains("[FAIL] Ley-line cooldown", check);
            Assert.Contains("[PASS] No active ritual host nearby.", check);
        }

        [Fact]
        public void TheRunningRiteShowsItsProgressOnTheClientHud()
        {
            var h = BootAtChamberAtDusk();
            // Five seconds in, the client HUD shows the Charging phase; 31 seconds in, after the
            // rite ends, the altar HUD is gone.
            Assert.Contains("Phase: Charging", h.Run("/ra madness run", "wait 5", "gui"));
            Assert.DoesNotContain("HudRitualAltar", h.Run("wait 26", "gui"));
        }

        [Fact]
        public void TheLockedGearFindsTheHotbarHud()
        {
            var h = Boot();
            // Only the startup log is checked, for the gear-lock renderer's init line.
            Assert.Contains("[RA GearLock] Locked gear renderer initialised.", h.All);
        }

        [Fact]
        public void LazarusReTracksASpawnedShipForTheClient()
        {
            var h = Boot();
            // A ship is spawned and, after a short wait, re-tracked for the one connected client;
            // the dry run reports the same count without acting.
            Assert.Contains("L3 forced re-track for 1/1 client(s).", h.Run("/ra ship spawn", "wait 0.2", "/ra ship resurrect"));
            Assert.Contains("L3 DRY-RUN: would force re-track for 1/1 client(s).", h.Run("wait 0.2", "/ra ship resurrect-dry"));
        }

        [Fact]
        public void StacksWithOtherAttributesStayApart()
        {
            var h = Boot();
            // The ritual kit's large lanterns do not all merge: two sit in hotbar 0, the selected
            // slot, and one in hotbar 1, because their attributes differ.
            string inv = h.Run("/ra giveall madness ritualitems", "inv");
            Assert.Contains("hotbar 0*: 2x game:lantern-large-up", inv);
            Assert.Contains("hotbar 1: 1x game:lantern-large-up", inv);
        }

        [Fact]
        public void ADroppedStackReachesTheItemDropProbes()
        {
            // VerboseLogging is turned on because the item-drop probe line is what the output is
            // checked for.
            var h = Boot(", \"VerboseLogging\": true");
            Assert.Contains("[RA:clue/itemdrop] player=Player code=firewood stack=3", h.Run("hold game:firewood 3", "drop"));
        }

        [Fact]
        public void CraftingClothingStampsTheCrafter()
        {
            var h = Boot();
            // A straw hat crafted from four dry grass in hand logs the stamp, with the match found
            // in the hotbar.
            Assert.Contains("ClothingCraftStamp: player=Player craftCode=clothes-head-strawhat matchedIn=hotbar", h.Run("hold game:drygrass 4", "craft strawhat"));
            // The crafted hat in hotbar 0 carries the crafter's uid in its attributes.
            Assert.Equal(h.Session.ServerPlayer.PlayerUID, h.Session.PlayerState.Inventory.Hotbar[0].Itemstack.Attributes.GetString("crafterUid"));
        }

        [Fact]
        public void CraftingASecondPieceStampsTheNewOne()
        {
            var h = Boot();
            // The first hat stays in hotbar 0; the second is crafted from grass picked up into hotbar 1.
            h.Run("hold game:drygrass 4", "craft strawhat", "pickup game:drygrass 4", "craft strawhat");
            Assert.Equal("game:clothes-head-strawhat", h.Session.PlayerState.Inventory.Hotbar[1].Itemstack.Collectible.Code.ToString());
            Assert.Equal(h.Session.ServerPlayer.PlayerUID, h.Session.PlayerState.Inventory.Hotbar[1].Itemstack.Attributes.GetString("crafterUid"));
        }

        [Fact]
        public void MobDropsRollTheRegisteredTableAtTheConfigsChance()
        {
            var h = Boot(", \"BlueprintDropChance\": 1, \"EligibleMobEntityCodes\": [\"game:drifter-normal\", \"game:wolf-male\"]");
            // The drifter's registered table shows 1000 against madness-consecration.
            Assert.Contains("madness-consecration                               1000", h.Run("/ra itemdrops game:drifter-normal"));
            // The wolf is in the eligible list but gets no scroll, while the drifter does.
            Assert.DoesNotContain("The creature dropped a scroll.", h.Run("tp 3 5 3", "kill game:wolf-male"));
            Assert.Contains("The creature dropped a scroll.", h.Run("kill game:drifter-normal"));
        }

        [Fact]
        public void ANewWorldDoesNotInheritTheLastWorldsRitualCooldown()
        {
            // The first host's player uid is kept for the check after the second start.
            string uid = new TestHost("004").Session.ServerPlayer.PlayerUID;
            // An advancement is recorded at 660 in the static ClueProgression while the first
            // world is running.
            RenteVoModSystem.ClueProgression.RecordRitualAdvancement(uid, "madness-consecration", 660);
            new TestHost("004");
            // Checked at 661, just after that record, the ritual is not on cooldown, so the second
            // start does not carry the record over.
            Assert.False(RenteVoModSystem.ClueProgression.IsRitualOnCooldown(uid, "madness-consecration", 661, 48));
        }
    }
}
