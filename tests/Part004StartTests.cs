/*
 * Starts the part's test host, then checks four things: both sides load, progress recorded on the
 * server reaches the client caches after the player is marked as now playing, a timed lockout
 * refuses placement until it expires, and config commands edit and save values. The last test
 * shows that reset progress is restored by a save followed by the load event. Each test builds its
 * own host. Progress and caches live as static members of RenteVoModSystem, so the order of the
 * record, trigger and assert steps matters.
 */
using System.IO;
using System.Linq;
using RenteVo;
using RenteVo.Idol;
using RenteVo.Systems;
using RenteVo.Totem;
using Vintagestory.Server;
using Xunit;

namespace Tests
{
    public class Part004StartTests
    {
        [Fact]
        public void StartsOnBothSidesAndAJoiningPlayerReceivesItsSyncs()
        {
            var h = new TestHost("004");
            Assert.DoesNotContain("[Host Error]", h.All);
            Assert.Contains("Server-side loaded", h.All);
            Assert.Contains("Client-side loaded", h.All);
            Assert.True(RenteVoModSystem.WorldConfigAccessGranted);

            var s = h.Session; var player = s.ServerPlayer; string uid = player.PlayerUID;
            double now = s.Sapi.World.Calendar.TotalHours;
            // All four records are made before the now-playing trigger, so the syncs that event
            // sends must carry them; the assertions after the pump read the client-side caches.
            RenteVoModSystem.ClueProgression.RecordDiscovery(uid, "madness-chamber", now);
            RenteVoModSystem.JourneyManager.RecordDiscovery(uid, "ironfang", now);
            TotemMasteryTracker.SetMasteryTier(player, "ironfang", "practiced", RenteVoModSystem.Config);
            IdolPatternRewardOutcome.GrantPattern(s.Sapi, player, "madness-ward-idol");
            ((ServerEventManager)s.Sapi.server.Events).TriggerPlayerNowPlaying(player);
            s.Pump();

            // The synced clue entry keeps its link to the ritual madness-consecration, not only
            // the clue id.
            Assert.Equal("madness-consecration", RenteVoModSystem.ClueCache.GetClue("madness-chamber").RitualId);
            Assert.NotNull(RenteVoModSystem.JourneyCache.GetEntry("ironfang"));
            Assert.Contains(RenteVoModSystem.TotemMasteryCache.State.Entries, e => e.TotemTypeId == "ironfang" && e.CurrentTier == "practiced");
            Assert.True(RenteVoModSystem.IdolCache.KnowsPattern("madness-ward-idol"));
        }

        [Fact]
        public void ALockoutRefusesPlacingInItsCellsUntilItExpires()
        {
            var h = new TestHost("004");
            // The expiry is in seconds of world elapsed time: now plus 10. The 11-second wait
            // below passes it by one second, and the locked cell (1, 111, 0) is the placement
            // target.
            RenteVoModSystem.Lockouts.Lock(new[] { (1, 111, 0) }, LockoutAccessFlags.All, h.Session.Sapi.World.ElapsedMilliseconds / 1000.0 + 10, null);
            Assert.Contains("access denied", h.Run("place planks-oak-ud 1 111 0"));
            Assert.Contains("Placed game:planks-oak-ud", h.Run("wait 11", "place planks-oak-ud 1 111 0"));
        }

        [Fact]
        public void ConfigCommandsSetAndSaveAndRefuseAnUnknownField()
        {
            // DevMode is set in rentevo.json for this host, which is the host the /ra config
            // commands here run against.
            var h = TestHost.WithModConfig(new[] { "004" }, null, ("rentevo.json", "{ \"DevMode\": true }"));
            string dir = h.DataPath;
            Assert.Contains("PassiveDecodeHours", h.Run("/ra config"));
            Assert.Contains("Error: Unknown config field 'NoSuchField'", h.Run("/ra configset NoSuchField 3"));
            // After configsave the value has to be in ModConfig/rentevo.json under the host's data
            // path, which the file read checks.
            h.Run("/ra configset PassiveDecodeHours 700", "/ra configsave");
            Assert.Contains("\"PassiveDecodeHours\": 700", File.ReadAllText(Path.Combine(dir, "ModConfig", "rentevo.json")));
        }

        [Fact]
        public void TheWorldSaveKeepsTheStartsStateForTheNextLoad()
        {
            var h = new TestHost("004");
            string uid = h.Session.ServerPlayer.PlayerUID;
            RenteVoModSystem.ClueProgression.RecordDiscovery(uid, "madness-items", 5);
            RenteVoModSystem.ScrollUniqueness.MarkSeen(uid, "madness-items");
            // The save output lists the mod's save-data keys; clue progression and survey opt-in
            // must appear side by side in that order.
            Assert.Contains("rentevo:clue-progression, rentevo:clue-survey-optin", h.Run("save"));

            // Both trackers are cleared in memory before the load event, so the true results below
            // can only come from data restored by the save.
            RenteVoModSystem.ClueProgression.ResetAll();
            RenteVoModSystem.ScrollUniqueness.ResetAll();
            ((ServerEventManager)h.Session.Sapi.server.Events).TriggerSaveGameLoaded();
            Assert.True(RenteVoModSystem.ClueProgression.HasDiscovered(uid, "madness-items"));
            Assert.True(RenteVoModSystem.ScrollUniqueness.HasSeen(uid, "madness-items"));
        }
    }
}
