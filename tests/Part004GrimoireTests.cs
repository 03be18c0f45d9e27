using Xunit;

namespace Tests
{
    public class Part004GrimoireTests
    {
        [Fact]
        public void GrimoireOpensByKeyAndHudIconAndComposesEveryTabFromTheClientCaches()
        {
            // The /ra dev commands (givescroll, maxout) need DevMode in the mod config.
            var h = TestHost.WithModConfig(new[] { "004" }, null, ("rentevo.json", "{\"DevMode\": true}"));

            // Until a clue is known the G key passes through.
            Assert.DoesNotContain("GuiDialogGrimoire", h.Run("key rentevo-grimoire", "gui"));
            h.Run("/ra givescroll madness-chamber", "use 1", "wait 1", "key rentevo-grimoire", "wait 1");
            string clues = h.Run("click Madness Consecration", "gui");
            Assert.Contains("[title] Ritual Grimoire", clues);
            Assert.Contains("The Sealed Room", clues);
            Assert.Contains("Clue 1 of 1", clues);

            h.Run("/ra maxout", "wait 1");
            Assert.Contains("Ward Idol of Madness", h.Run("click Patterns", "gui"));
            Assert.Contains("Mastery: master", h.Run("click Mastery", "gui"));
            string journeys = h.Run("click Journeys", "gui");
            Assert.Contains("The journey is complete.", journeys);
            Assert.Contains("Ironfang Totem [5/5]", journeys);
            Assert.Contains("Knowledge revealed: 5 of 5", h.Run("click Altars", "gui"));
            Assert.Contains("Your knowledge: Attuned", h.Run("click Constellations", "gui"));
            Assert.Contains("Of the Hours", h.Run("click Hours", "gui"));

            // The key closes it; the HUD icon opens the same dialog again.
            Assert.DoesNotContain("GuiDialogGrimoire", h.Run("key rentevo-grimoire", "gui"));
            Assert.Contains("GuiDialogGrimoire", h.Run("click open", "gui"));
        }
    }
}
