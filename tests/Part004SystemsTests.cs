// Part 004 (RenteVo) systems and GUI: clue drops, the madness ritual's rules and the config dialog,
// through the part's own classes as its start joins them (the start does not build yet).
using System.Linq;
using Newtonsoft.Json.Linq;
using RenteVo;
using RenteVo.Config;
using RenteVo.Gui;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    public class Part004SystemsTests
    {
        /// <summary>
        /// Builds a fresh registry from every clue JSON asset under config/clues/ in the rentevo
        /// domain, passing each asset's location as its source, so the test uses the shipped
        /// definitions instead of the mod system's static registry.
        /// </summary>
        static ScrollClueRegistry Clues(TestHost h)
        {
            var clues = new ScrollClueRegistry();
            foreach (var a in h.Session.Sapi.Assets.GetMany("config/clues/", "rentevo", true))
                clues.Register(ScrollClueDefinition.FromJson(JObject.Parse(a.ToText()), a.Location.ToString()));
            return clues;
        }

        /// <summary>
        /// Collects the ritualClueId attribute of each item entity now in the server world; entries
        /// without that attribute are filtered out, so only clue scrolls are counted.
        /// </summary>
        static string[] DroppedClues(TestHost h) => h.Session.Sapi.server.Entities.Values.OfType<EntityItem>()
            .Select(e => e.Itemstack?.Attributes.GetString("ritualClueId")).Where(id => id != null).ToArray();

        [Fact]
        public void DeepRockLightningAndDeathDropClueScrollsFromTheirPools()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi;
            // Each drop chance is 1, so every qualifying event drops a clue. The three handlers
            // are constructed and not kept, so their constructors must hook them into the server
            // events that the steps below fire.
            var cfg = new RitualConfig { FossilDropChance = 1, PlayerDeathDropChance = 1, LightningDropChance = 1 };
            var svc = new ClueAcquisitionService(sapi, cfg, Clues(h), new ScrollUniquenessTracker(), new ClueCooldownTracker());
            new FossilClueHandler(sapi, cfg, svc);
            new PlayerDeathClueHandler(sapi, cfg, svc);
            new LightningClueHandler(sapi, cfg, svc);

            // Granite broken at y 60 drops nothing, while the same block at y 5 drops
            // madness-chamber, so depth decides the fossil drop.
            h.Run("place game:rock-granite 0 60 0", "look 0 60 0", "break");
            Assert.Empty(DroppedClues(h));
            h.Run("place game:rock-granite 0 5 0", "look 0 5 0", "break");
            Assert.Equal(new[] { "madness-chamber" }, DroppedClues(h));
            // Lightning strikes five blocks east of the player. Contains is used from here on
            // because earlier drops stay on the ground and build up in the list.
            sapi.ModLoader.GetModSystem<Vintagestory.GameContent.WeatherSystemServer>().SpawnLightningFlash(h.Session.ServerPlayer.Entity.Pos.XYZ.Add(5, 0, 0));
            Assert.Contains("madness-environment", DroppedClues(h));
            h.Session.ServerPlayer.Entity.Die();
            Assert.Contains("madness-items", DroppedClues(h));
        }

        [Fact]
        public void MadnessRitualChargesInASealedLanternChamberAtDuskAndSucceeds()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi;
            // Config is a static property, replaced with defaults through reflection before cfg is
            // read from it.
            typeof(RenteVoModSystem).GetProperty("Config").SetValue(null, new RitualConfig());
            var cfg = RenteVoModSystem.Config;
            // The site is built around the ley-line hotspot nearest the origin for this world's
            // seed, using the config's tile size and jitter.
            var (hx, hz, _) = LeyLineSystem.FindNearestHotspot(sapi.World.Seed, 0, 0, cfg.LeyLineTileSize, cfg.LeyLineJitter);
            int bx = (int)hx, bz = (int)hz, stone = sapi.World.GetBlock(new AssetLocation("game:rock-granite")).Id;
            var ba = sapi.World.BlockAccessor;
            // Fills a 9x9x9 granite cube and leaves a 3x3x3 air pocket centred on the hotspot at y
            // 101 to 103, giving a sealed chamber.
            for (int x = -4; x <= 4; x++) for (int y = 98; y <= 106; y++) for (int z = -4; z <= 4; z++)
                ba.SetBlock(System.Math.Abs(x) <= 1 && System.Math.Abs(z) <= 1 && y >= 101 && y <= 103 ? 0 : stone, new BlockPos(bx + x, y, bz + z));
            sapi.RegisterBlockEntityClass("Lantern", typeof(Vintagestory.GameContent.BELantern));
            // Three lantern block entities lie along x on the chamber floor; only the middle one
            // gets iron as its material.
            foreach (int dx in new[] { -1, 0, 1 }) ba.SpawnBlockEntity("Lantern", new BlockPos(bx + dx, 101, bz));
            ba.GetBlockEntity<Vintagestory.GameContent.BELantern>(new BlockPos(bx, 101, bz)).material = "iron";

            var def = RitualDefinition.FromJson(JObject.Parse(sapi.Assets.GetMany("config/rituals/", "rentevo", true).Single().ToText()), "madness");
            // Begin fails at the host's starting time. After the calendar is advanced 6 hours, a
            // second host on the same site begins and enters Charging.
            var atNoon = new MadnessConsecrationHost(sapi, new BlockPos(bx, 101, bz), h.Session.ServerPlayer.PlayerUID, def);
            Assert.False(atNoon.Begin());
            ((Vintagestory.Common.GameCalendar)sapi.World.Calendar).Add(6);
            var host = new MadnessConsecrationHost(sapi, new BlockPos(bx, 101, bz), h.Session.ServerPlayer.PlayerUID, def);
            Assert.True(host.Begin());
            Assert.Equal(RitualPhase.Charging, host.State.Phase);
            // A 31-second wait lets charging finish: the success message appears and the host goes
            // back to Idle.
            Assert.Contains("The madness takes hold", h.Run("wait 31"));
            Assert.Equal(RitualPhase.Idle, host.State.Phase);
        }

        [Fact]
        public void AcquisitionSkipsSeenCluesAndRitualsOnCooldown()
        {
            var h = new TestHost("004");
            var cfg = new RitualConfig();
            var uniq = new ScrollUniquenessTracker();
            var cooldown = new ClueCooldownTracker();
            var svc = new ClueAcquisitionService(h.Session.Sapi, cfg, Clues(h), uniq, cooldown);
            var player = h.Session.ServerPlayer;
            // With madness-chamber marked seen, the fall source grants madness-purpose instead and
            // the mining source grants nothing.
            uniq.MarkSeen(player.PlayerUID, "madness-chamber");
            Assert.Equal("madness-purpose", svc.TryGrantClue(player, "fall", new Vec3d()));
            Assert.Null(svc.TryGrantClue(player, "mining", new Vec3d()));
            // A drop recorded now for the ritual madness-consecration puts it on cooldown, so the
            // death source then yields null. Forcing madness-items with bypassCooldown succeeds,
            // and the repeat without the bypass is refused.
            cooldown.RecordDrop(player.PlayerUID, "madness-consecration", h.Session.Sapi.World.Calendar.TotalHours);
            Assert.Null(svc.TryGrantClue(player, "death", new Vec3d()));
            Assert.True(svc.TryGrantSpecificClue(player, "madness-items", new Vec3d(), bypassCooldown: true));
            Assert.False(svc.TryGrantSpecificClue(player, "madness-items", new Vec3d(), bypassCooldown: false));
        }

        [Fact]
        public void MadnessRitualNeedsASealedStoneChamberAndDuskAndDispatchesByVerdict()
        {
            var h = new TestHost("004");
            var world = h.Session.Sapi.World;
            int stone = world.GetBlock(new AssetLocation("game:rock-granite")).Id;
            // Builds a granite shell with walls where |x| or |z| is 2, a floor at y 98 and a
            // ceiling at y 104. The probe from (0, 100, 0) measures the air inside: a 3x3
            // footprint and depth 5, from y 99 to 103.
            for (int x = -2; x <= 2; x++) for (int y = 98; y <= 104; y++) for (int z = -2; z <= 2; z++)
                world.BlockAccessor.SetBlock(System.Math.Abs(x) == 2 || System.Math.Abs(z) == 2 || y == 98 || y == 104 ? stone : 0, new BlockPos(x, y, z));
            var sealedRoom = WorldRegionProbe.ProbeChamber(world, new BlockPos(0, 100, 0));
            Assert.Equal(ChamberFailureReason.None, sealedRoom.FailureReason);
            Assert.Equal((3, 5, 3), (sealedRoom.FootprintX, sealedRoom.Depth, sealedRoom.FootprintZ));
            // Removing the ceiling block at (0, 104, 0) opens the shell, and the probe then
            // reports Unsealed.
            world.BlockAccessor.SetBlock(0, new BlockPos(0, 104, 0));
            Assert.Equal(ChamberFailureReason.Unsealed, WorldRegionProbe.ProbeChamber(world, new BlockPos(0, 100, 0)).FailureReason);

            var asset = h.Session.Sapi.Assets.GetMany("config/rituals/", "rentevo", true).Single();
            var def = RitualDefinition.FromJson(JObject.Parse(asset.ToText()), asset.Location.ToString());
            // The validator works on snapshots, not the live world: an empty region dictionary, a
            // site with ley intensity and time of day, and a calendar. At intensity 0.1 against
            // the 0.3 minimum at night, both failures are listed in that order. At intensity 1 and
            // dusk, the shared Success instance itself is returned.
            var options = new RitualValidatorOptions { GlobalMinLeyLineIntensity = 0.3f };
            var region = new WorldRegionSnapshot(new System.Collections.Generic.Dictionary<string, int>(), double.NegativeInfinity);
            var night = RitualValidator.Validate(def, region, new SiteSnapshot { LeyLineIntensity = 0.1f, TimeOfDay = TimeOfDay.Night }, new CalendarSnapshot(0), options, true);
            Assert.Equal(new[] { FailureReason.LeyLineTooWeak, FailureReason.WrongTimeOfDay }, night.Failures.Select(f => f.Reason));
            Assert.Same(ValidationResult.Success, RitualValidator.Validate(def, region, new SiteSnapshot { LeyLineIntensity = 1, TimeOfDay = TimeOfDay.Dusk }, new CalendarSnapshot(0), options, true));
            // For this ritual, a Failure completion dispatches exactly one outcome, an
            // ApplyDebuffOutcome.
            Assert.IsType<ApplyDebuffOutcome>(RitualOutcomeDispatcher.Dispatch(def, RitualCompletion.Failure).Single());
            // An outcome with an unknown type makes parsing throw rather than skip that outcome.
            Assert.Throws<RitualDefinitionParseException>(() => RitualDefinition.FromJson(JObject.Parse("{\"id\":\"x\",\"outcomes\":[{\"type\":\"nope\"}]}"), "test"));
        }

        [Fact]
        public void HeldScrollsDecodeOneStagePerPassiveSpan()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi;
            // With a one-hour decode span and no advancement cooldown, a discovery recorded 1.5
            // hours ago is due for exactly one stage.
            typeof(RenteVoModSystem).GetProperty("Config").SetValue(null, new RitualConfig { PassiveDecodeHours = 1, ClueAdvancementCooldownHours = 0 });
            foreach (var def in Clues(h).AllDefinitions) RenteVoModSystem.ScrollClues.Register(def);
            string uid = h.Session.ServerPlayer.PlayerUID;
            // ClueProgression is static, so earlier progress for this uid is cleared before
            // recording.
            RenteVoModSystem.ClueProgression.ResetPlayer(uid);
            RenteVoModSystem.ClueProgression.RecordDiscovery(uid, "madness-chamber", sapi.World.Calendar.TotalHours - 1.5);
            var notifier = new PassiveDecodeNotifier(sapi);
            // The first check advances one entry. The second finds nothing due, since 1.5 hours
            // cover only one 1-hour stage, and the confirmed passive stage stays at 1.
            Assert.Equal(1, notifier.CheckAll());
            Assert.Equal(0, notifier.CheckAll());
            Assert.True(RenteVoModSystem.ClueProgression.TryGetProgress(uid, "madness-chamber", out var p) && p.ConfirmedPassiveStage == 1);
        }

        [Fact]
        public void ConfigDialogListsTheSettingsGroupsAndSaveButton()
        {
            var h = new TestHost("004");
            // The static Config and ClientPrefs are both set through reflection before the dialog
            // is built, giving it default values to show.
            typeof(RenteVoModSystem).GetProperty("Config").SetValue(null, new RitualConfig());
            typeof(RenteVoModSystem).GetProperty("ClientPrefs").SetValue(null, new RitualClientPrefs());
            new GuiDialogRitualConfig(h.Session.Capi).TryOpen();
            var gui = h.Run("gui");
            Assert.Contains("GuiDialogRitualConfig", gui);
            Assert.Contains("[button] Save", gui);
        }

        [Fact]
        public void GrimoireIconAppearsWithTheFirstClueAndOpensOnClick()
        {
            var h = new TestHost("004");
            var cache = new ClientClueStateCache();
            bool opened = false;
            // The click callback only sets opened. The icon stays out of the gui listing until the
            // cache gets a sync with a clue entry, and after that its button label carries (!).
            var icon = new HudGrimoireIcon(h.Session.Capi, cache, null, () => opened = true);
            Assert.Contains("No dialogs open", h.Run("gui"));
            var packet = new ClueStateSyncPacket();
            packet.Entries.Add(new ClueStateEntry { ClueId = "madness-chamber", RitualId = "madness-consecration" });
            cache.ApplySync(packet);
            Assert.Contains("[button] Grimoire (!)", h.Run("gui"));
            // Calls the composer's open button handler directly, as a click would.
            icon.SingleComposer.Buttons["open"]();
            Assert.True(opened);
        }

        [Fact]
        public void SegmentPickerPutsEachDeckOnItsOwnTab()
        {
            // Reads the shipwright-wheel multiblock manifest from the repository's asset folder on
            // disk, not through the game's asset manager.
            var manifest = RenteVo.Idol.MultiblockManifestLoader.FromJson(JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(
                ModsHost.HostSession.FindRepoRoot(System.AppContext.BaseDirectory), "004_RenteVo/assets/rentevo/config/idoltemplates/multiblock/shipwright-wheel.json"))), "wheel");
            // The picker marks this manifest nautical and gives one tab per deck. The rim segment
            // is on the second slice (index 1), at its cell (0, 0).
            var model = SegmentPickerModel.Build(manifest);
            Assert.True(model.Nautical);
            Assert.Equal(new[] { "Deck 1", "Deck 2" }, model.Slices.Select(s => s.TabLabel));
            Assert.Equal(1, model.SliceIndexOfSegment("rim"));
            Assert.Equal("rim", model.Slices[1].CellAt(0, 0).SubcomponentId);
        }

        [Fact]
        public void GrimoireVtmlTagsLayOutAndDraw()
        {
            var h = new TestHost("004");
            // Install adds the grimoire tag converters to the global VtmlUtil table; the rule
            // tag's converter is then called directly, with one white small-text font on the
            // stack.
            GrimoireVtml.Install(h.Session.Capi);
            var token = new Vintagestory.API.Client.VtmlTagToken { Name = GrimoireVtml.RuleTag };
            var fonts = new System.Collections.Generic.Stack<Vintagestory.API.Client.CairoFont>(new[] { Vintagestory.API.Client.CairoFont.WhiteSmallText() });
            var rule = Vintagestory.API.Client.VtmlUtil.TagConverters[GrimoireVtml.RuleTag](h.Session.Capi, token, fonts, null);
            var flow = new[] { new Vintagestory.API.Client.TextFlowPath { X1 = 0, Y1 = 0, X2 = 300, Y2 = 100 } };
            // Starting at x offset 10 in a flow path 300 wide, the next offset comes out at 300,
            // so the rule fills the rest of the line.
            rule.CalcBounds(flow, 20, 10, 0, out double next);
            Assert.Equal(300, next);
            // After Uninstall the global converter table is completely empty.
            GrimoireVtml.Uninstall();
            Assert.Empty(Vintagestory.API.Client.VtmlUtil.TagConverters);
        }

        [Fact]
        public void GlowVignettesShowThenCloseThemselves()
        {
            var h = new TestHost("004");
            // Constructing the glow is enough to show it. Three seconds later no dialogs are open,
            // so it closes itself without any call.
            new HudLeyLineEntryGlow(h.Session.Capi);
            Assert.Contains("HudLeyLineEntryGlow", h.Run("gui"));
            Assert.Contains("No dialogs open", h.Run("wait 3", "gui"));
        }
    }
}
