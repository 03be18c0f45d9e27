// Part 004 (RenteVo) HUDs and dialogs as the start joins them: the config dialog, the idol legend and
// chisel guide, the scroll clue and ritual altar dialogs, and the HUDs the server's packets show.
using System.IO;
using System.Linq;
using RenteVo;
using RenteVo.Gui;
using RenteVo.Idol;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    public class Part004GuiTests
    {
        /// <summary>
        /// Returns the single opened dialog of type T; Single throws when none or several are open,
        /// so a dialog that failed to open fails the test here.
        /// </summary>
        static T Open<T>(TestHost h) => h.Session.Capi.Platform.OpenedGuis.OfType<T>().Single();

        [Fact]
        public void ConfigDialogFromThePauseMenuSavesClientAndWorldSettings()
        {
            var h = new TestHost("004");
            // The pause menu opens first so its mod-config button can be clicked, and the short
            // wait lets the dialog compose before the dump.
            string opened = h.Run("key escapemenudialog", "click RenteVo: Mod Config", "wait 0.1", "gui");
            Assert.Contains("GuiDialogRitualConfig", opened);
            // A slider at rest shows its value (the Grimoire's width, 38 %), not its notch.
            Assert.Contains("[slider] 38", opened);
            var dlg = Open<GuiDialogRitualConfig>(h);
            // The switch is toggled directly through its composer key; the save that follows
            // writes this client option before the world section is shown.
            dlg.SingleComposer.GetSwitch("f_My_AutoRowAtOars_sw").OnToggled(true);
            h.Run("click save", "wait 0.1", "click sectionWorld", "wait 0.1");
            // Typing in the search box filters the fields, and the wait lets the footprint switch
            // compose before it is looked up by key.
            dlg.SingleComposer.GetTextInput("search").SetValue("footprint");
            h.Run("wait 0.1");
            dlg.SingleComposer.GetSwitch("f_World_MultiblockFootprintGuideDefaultOn_sw").OnToggled(false);
            // The client change was already saved, so only the world change is pending and the
            // dialog reports one.
            Assert.Contains("Saved 1 change(s).", h.Run("click save", "wait 0.1", "gui"));
            // Client options go to rentevo-client.json and world options to rentevo.json, both
            // under ModConfig in the host's data path.
            Assert.Contains("\"AutoRowAtOars\": true", File.ReadAllText(Path.Combine(h.DataPath, "ModConfig", "rentevo-client.json")));
            Assert.Contains("\"MultiblockFootprintGuideDefaultOn\": false", File.ReadAllText(Path.Combine(h.DataPath, "ModConfig", "rentevo.json")));
            // The config key toggles the dialog, so pressing it while open closes it.
            Assert.DoesNotContain("GuiDialogRitualConfig", h.Run("key rentevo-config", "gui"));
        }

        [Fact]
        public void ChiselGuideFollowsAKnownIdolAndLOpensItsLegend()
        {
            var h = new TestHost("004");
            Assert.True(IdolWorldPlacer.PlaceIdolBlock(h.Session.Sapi, RenteVoModSystem.IdolTemplates.Get("madness-ward-idol"), "novice", new BlockPos(2, 111, 2)));
            var known = new IdolStateSyncPacket();
            known.Entries.Add(new IdolStateEntry { TemplateId = "madness-ward-idol", PatternKnown = true, MasteryTier = "master" });
            // The sync packet goes straight into the client cache, so the idol already counts as
            // known at master when the chisel guide looks at it.
            RenteVoModSystem.IdolCache.ApplySync(known);
            var gui = h.Run("hold game:chisel-steel", "look 2 111 2", "wait 0.2", "key rentevo-idollegend", "gui");
            Assert.Equal("madness-ward-idol", RenteVoModSystem.ChiselGuide.ViewState.ActiveTemplateId);
            Assert.Contains("GuiDialogIdolLegend", gui);
        }

        [Fact]
        public void ReadingAScrollOpensItsClueDialog()
        {
            var h = new TestHost("004");
            h.Run("hold rentevo:ritual-scroll");
            // The clue id is written into the held stack's attributes, so the scroll names a clue
            // without the give command.
            h.Session.PlayerState.Inventory.ActiveHotbarSlot.Itemstack.Attributes.SetString("ritualClueId", "madness-chamber");
            Assert.Contains("GuiDialogScrollClue", h.Run("use", "gui"));
        }

        [Fact]
        public void ScrollsShowTheirClueTextsAndTheReadHint()
        {
            var h = TestHost.WithModConfig(new[] { "004" }, null, ("rentevo.json", "{\"DevMode\": true}"));
            Assert.Contains("Right-click to read.", h.Run("/ra givescroll shipwright-wheel", "tooltip"));
            Assert.Contains("turn yourself round and round to the left", h.Run("use 1", "wait 1", "gui"));
            // Raising the clue stage to 1 changes the text the same scroll shows when read again.
            Assert.Contains("Sink to the seabed", h.Run("/ra setcluestage shipwright-wheel 1", "wait 1", "use 1", "wait 1", "gui"));
            // Dropping empties the hand before the journey advances to stage 2 and its scroll is
            // given and read.
            Assert.Contains("while its signs are upon you", h.Run("drop", "/ra sj advance ironfang 2", "/ra givescroll ironfang-journey", "use 1", "wait 1", "gui"));
        }

        [Fact]
        public void AltarDialogSendsTheChosenRitual()
        {
            var h = new TestHost("004");
            Assert.Contains("Ritual Altar", h.Run("place rentevo:ritualaltar 2 111 2", "look 2 111 2", "use", "gui"));
            var dropdown = Open<GuiDialogRitualAltar>(h).SingleComposer.Elements.OfType<Vintagestory.API.Client.GuiElementDropDown>().Single();
            // Selecting by value with the selected flag set stands in for a player's choice before
            // Confirm sends it.
            dropdown.OnSelectionChanged("madness-consecration", true);
            h.Run("click Confirm");
            // The altar's latest state is keyed by its position written as x,y,z.
            Assert.Equal("madness-consecration", RenteVoModSystem.RitualNet.LatestByHost["2,111,2"].ActiveRitualId);
        }

        [Fact]
        public void HudsShowWhatTheServerSends()
        {
            var h = new TestHost("004");
            var player = h.Session.ServerPlayer;
            // The green window runs from 1.7 s to 2.3 s of a 2.5 s bar, with yellow from 1.2 s to
            // the bar's end.
            RenteVoModSystem.RitualNet.SendOarRowingHud(player, new OarRowingHudPacket { Phase = (byte)OarRowingHudPhase.Active, BarTotalSeconds = 2.5, GreenStartSeconds = 1.7, GreenEndSeconds = 2.3, YellowEarlyStartSeconds = 1.2, YellowLateEndSeconds = 2.5, IsFunctional = true });
            RenteVoModSystem.RitualNet.SendSanctificationHud(player, new SanctificationHudPacket { Phase = (byte)SanctificationHudPhase.AwaitingJumps, WindowBudgetSeconds = 10, WindowElapsedSeconds = 3, JumpsCompleted = 1, RequiredJumps = 3 });
            RenteVo.Shipwright.Util.BoatBlockGraceTracker.MarkGrace(player.Entity, h.Session.Sapi.World.ElapsedMilliseconds);
            var gui = h.Run("wait 0.2", "gui");
            Assert.Contains("Rowing", gui);
            // A 10 s budget with 3 s elapsed leaves the 7 s shown beside the jump prompt.
            Assert.Contains("Sanctification — Jump   7s", gui);
            Assert.Contains("Steady footing", gui);
            // The grace is marked at the current server time and is gone after 9.2 s of waiting in
            // all.
            Assert.DoesNotContain("Steady footing", h.Run("wait 9", "gui"));
        }
    }
}
