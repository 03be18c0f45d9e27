/*
 * Exercises the "003" canned and jarred goods through a TestHost. Bench, Press and Cook form a
 * chain: each leaves its product in the player's hand, so they run in that order on one host
 * (filled can, sealed can, preserved can) and tests start from whichever stage they need. Jar runs
 * the glass jar path alone, from packing to the canning pot. Tests then open, eat, age, quench,
 * throw, place and break the results, checking replies, inventory listings and item attributes,
 * and one test swaps the mod config through a scanned asset root.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    public class Part003Tests
    {
        // The chain of jobs: each stage leaves its product in the player's hand.
        static string Bench(TestHost h) => h.Run("tp 1.5 1 2.5", "place canningbench-north 1 0 1", "look 1 0 1", "use", "wait 0.1",
            "hold can-empty 1", "gui put 0", "hold redmeat-raw 4", "gui put 1", "wait 0.2", "gui", "use 2.5", "gui take 5", "inv");

        /// <summary>
        /// Places the press at (3,0,1), uses it twice, loads 4 lids into slot 0 and then works the
        /// block above at (3,1,1), either by one sneaking use followed by 6 s of waiting or by
        /// holding use for 6 s; after one more second the sealed can is taken from slot 2 of the
        /// press.
        /// </summary>
        static string Press(TestHost h, bool sneak) => h.Run(new[] { "place canpress-north 3 0 1", "look 3 0 1", "use", "use", "wait 0.1",
            "hold canlid 4", "gui put 0", "hold nothing", "look 3 1 1" }) + h.Run(sneak ? new[] { "sneak on", "use", "sneak off", "wait 6" } : new[] { "use 6" })
            + h.Run("wait 1", "look 3 0 1", "gui take 2", "inv");

        /// <summary>
        /// Places the cooker at (5,0,1); gui put 2 moves what is held, the sealed can from Press,
        /// into slot 2, then firewood fills slot 0 and 400 water slot 1. It lights with a 4 s torch
        /// use and waits 110 s; the offhand is set before the can is taken, so passing "nothing"
        /// takes it without tongs.
        /// </summary>
        static string Cook(TestHost h, string offhand) => h.Run("place pressurecooker 5 0 1", "look 5 0 1", "use", "wait 0.1", "gui put 2",
            "hold firewood 4", "gui put 0", "hold waterportion 400", "gui put 1", "hold torch-basic-lit-up", "use 4", "wait 110", "info",
            "offhand " + offhand, "hold nothing", "gui take 2", "wait 1", "inv");

        /// <summary>
        /// Packs a glass jar on the bench, seals it on ground storage at (2,0,2) with a wooden lid
        /// by a sneaking use and takes it back, listing the inventory, then cooks it in a canning
        /// pot at (4,0,1) the same way as Cook with tongs in the offhand and lists the inventory
        /// again after 420 s.
        /// </summary>
        static string Jar(TestHost h) => h.Run("tp 1.5 1 2.5", "place canningbench-north 1 0 1", "look 1 0 1", "use", "wait 0.1",
            "hold jar-glass-empty 1", "gui put 0", "hold redmeat-raw 4", "gui put 1", "use 2.5", "hold nothing", "gui take 5",
            "place groundstorage 2 0 2", "look 2 0 2", "use", "hold jarlid-wood 2", "sneak on", "use", "sneak off", "hold nothing", "use", "inv",
            "place canningpot 4 0 1", "look 4 0 1", "use", "wait 0.1", "gui put 2", "hold firewood 4", "gui put 0", "hold waterportion 400", "gui put 1",
            "hold torch-basic-lit-up", "use 4", "wait 110", "offhand canningtongs", "hold nothing", "gui take 2", "wait 420", "inv");

        [Fact]
        public void CanningPotPreservesSealedJars()
        {
            var h = new TestHost("003");
            var o = Jar(h);
            // The output holds both listings from Jar: the sealed jar after lidding and the
            // preserved jar after the pot.
            Assert.Contains("hotbar 0*: 1x gardario:jar-glass-woodsealed", o);
            Assert.Contains("hotbar 0*: 1x gardario:jar-glass-woodpreserved", o);
            Assert.DoesNotContain("[Host Error]", h.All);
        }

        [Fact]
        public void JarTooltipShowsTheGameLangTexts()
        {
            var h = new TestHost("003");
            Jar(h);
            var o = h.Run("tooltip");
            // The four raw meat of the packed jar come to 60 protein saturation in the tooltip.
            Assert.Contains("- Protein: 60 sat", o);
            Assert.Contains("Preserved on April 1, year 0", o);
        }

        [Fact]
        public void PreservedJarIsWaxedOpenedServedIntoABowlAndEaten()
        {
            var h = new TestHost("003");
            Jar(h);
            // After waxing, a sneaking use right after the pot still finds the jar too hot to
            // open.
            var o = h.Run("place groundstorage 2 0 4", "look 2 0 4", "use", "hold beeswax 2", "use", "hold nothing", "sneak on", "use", "sneak off");
            Assert.Contains("Jar Is Still Too Hot To Open", o);
            // 1600 s later a sneaking use opens it and hands back the lid; a fired bowl then takes
            // one serving as a meal, and with an empty hand the opened jar comes back.
            o = h.Run("wait 1600", "sneak on", "use", "sneak off", "inv", "hold bowl-fired 1", "use", "inv", "hold nothing", "use", "inv");
            Assert.Contains("hotbar 0*: 1x gardario:jarlid-wood", o);
            Assert.Contains("hotbar 0*: 1x game:bowl-meal", o);
            Assert.Contains("hotbar 0*: 1x gardario:jar-glass-opened", o);
            var jar = h.Session.PlayerState.Inventory.ActiveHotbarSlot.Itemstack;
            Assert.Equal(3f, jar.Attributes.GetFloat("quantityServings"));
            // Looking at empty air, a 2.5 s use eats one serving from the held jar: 3 becomes 2.
            h.Run("look 0 5 0", "use 2.5");
            Assert.Equal(2f, h.Session.PlayerState.Inventory.ActiveHotbarSlot.Itemstack.Attributes.GetFloat("quantityServings"));
            Assert.DoesNotContain("[Host Error]", h.All);
        }

        [Fact]
        public void OpenedJarRotsAndAHotJarShattersInWater()
        {
            var h = new TestHost("003");
            Jar(h);
            var world = h.Session.Sapi.server;
            var slot = h.Session.PlayerState.Inventory.ActiveHotbarSlot;
            var hot = slot.Itemstack.Clone();
            // A copy of the jar is heated to 500 degrees and set swimming; one ground idle call
            // destroys it, while the jar in the slot is left as it was.
            hot.Collectible.SetTemperature(world, hot, 500);
            var floating = new EntityItem { Itemstack = hot, Swimming = true, World = world };
            hot.Collectible.OnGroundIdle(floating);
            Assert.False(floating.Alive);
            h.Run("place groundstorage 2 0 4", "look 2 0 4", "use", "wait 1600", "sneak on", "use", "sneak off", "hold nothing", "use");
            Assert.Equal("jar-glass-opened", slot.Itemstack.Collectible.Code.Path);
            // After moving the calendar on by 200 and updating transition states, the opened jar
            // is marked rotted and its first content stack has become rot.
            h.Session.Universe.Calendar.Add(200);
            slot.Itemstack.Collectible.UpdateAndGetTransitionStates(world, slot);
            Assert.True(slot.Itemstack.Attributes.GetBool("rotted"));
            Assert.Equal("rot", slot.Itemstack.Attributes.GetTreeAttribute("contents").GetItemstack("0").Collectible.Code.Path);
        }

        [Fact]
        public void OpenedJarWhoseContentsRottedIsRinsedInWater()
        {
            var h = new TestHost("003");
            Jar(h);
            // The jar is opened and one serving eaten, then 24000 s of waiting; dropped into
            // placed water, within 16 s it lets go of 4 rot.
            var o = h.Run("place groundstorage 2 0 4", "look 2 0 4", "use", "wait 1600", "sneak on", "use", "sneak off", "hold nothing", "use",
                "look 0 5 0", "use 2.5", "wait 24000", "place water-still-7 8 0 8", "tp 8.5 0 8.5", "drop", "wait 16");
            Assert.Contains("Dropped 4x game:rot", o);
        }

        [Fact]
        public void CanningBenchOpensGuiAndPacksACan()
        {
            var h = new TestHost("003");
            var o = Bench(h);
            Assert.DoesNotContain("[Host Error]", h.All);
            // The open dialog is named with the bench's code and position, and the packing preview
            // reads 4 servings of meaty stew.
            Assert.Contains("GuiDialogCanningBench (gardario:canningbench-1, 0, 1)", o);
            Assert.Contains("Will make 4 servings of meaty stew", o);
            Assert.Contains("hotbar 0*: 1x gardario:can-filled-redmeat", o);
            // While packing, the dialog redrew its progress bar through the element's "Redraw" found by name.
            var bar = (Vintagestory.API.Client.GuiElementCustomDraw)h.Session.Capi.Gui.OpenedGuis[0].SingleComposer.GetElement("canningProgressBar");
            Assert.True(bar.Redraws > 5);
        }

        [Fact]
        public void CanPressSealsAFilledCanByHoldingTheTop()
        {
            var h = new TestHost("003");
            Bench(h);
            // Holding use for 6 s on the press top seals the can.
            Assert.Contains("hotbar 0*: 1x gardario:can-sealed-redmeat", Press(h, false));
        }

        [Fact]
        public void CanPressSealsAutomaticallyWhenSneaking()
        {
            var h = new TestHost("003");
            Bench(h);
            // One sneaking use starts the press, which finishes sealing during the 6 s wait.
            Assert.Contains("hotbar 0*: 1x gardario:can-sealed-redmeat", Press(h, true));
        }

        [Fact]
        public void PressureCookerPreservesSealedCansAndTheCanOpensAndIsEaten()
        {
            var h = new TestHost("003");
            Bench(h); Press(h, true);
            var o = Cook(h, "canningtongs");
            Assert.Contains("Fuel: Burning", o);
            Assert.Contains("hotbar 0*: 1x gardario:can-preserved-redmeat", o);
            // The canning tongs held the hot can and lost one use.
            Assert.Equal(399, h.Session.PlayerState.Inventory.OffhandHotbarSlot.Itemstack.Attributes.GetInt("durability"));
            // After 420 s a sneaking 3 s use with the can opener in the offhand opens the can; a
            // 2.5 s use then eats one serving, so 4 becomes 3 and saturation rises above 0.
            o = h.Run("wait 420", "offhand canopener", "look 0 5 0", "sneak on", "use 3", "sneak off", "inv", "use 2.5");
            Assert.Contains("hotbar 0*: 1x gardario:can-opened-redmeat", o);
            var slot = h.Session.PlayerState.Inventory.ActiveHotbarSlot;
            Assert.Equal(3f, slot.Itemstack.Attributes.GetFloat("quantityServings"));
            Assert.True(h.Session.ServerPlayer.Entity.WatchedAttributes.GetTreeAttribute("hunger").GetFloat("currentsaturation") > 0);
            Assert.DoesNotContain("[Host Error]", h.All);
        }

        [Fact]
        public void OpenedCanPerishes()
        {
            var h = new TestHost("003");
            Bench(h); Press(h, true); Cook(h, "canningtongs");
            var o = h.Run("wait 420", "offhand canopener", "look 0 5 0", "sneak on", "use 3", "sneak off", "tooltip", "wait 1200", "tooltip");
            // The sealed can's boosted hours are scaled back by the config's preservedMultiplier on opening.
            Assert.Contains("Fresh for 72 hours", o);
            // 1200 s is 10 game hours, and the opened can's fresh time falls by that: 72 to 62
            // hours.
            Assert.Contains("Fresh for 62 hours", o);
        }

        [Fact]
        public void PreservedCanShowsItsMealAndItsContentsPerishSlowly()
        {
            var h = new TestHost("003");
            Bench(h); Press(h, true); Cook(h, "canningtongs");
            var o = h.Run("wait 1200", "tooltip");
            // The sealed can's tooltip shows its meal and its canned state.
            Assert.Contains("4 servings of Meaty stew", o);
            Assert.Contains("Sealed.", o);
            Assert.Contains("Canned on", o);
            var slot = h.Session.PlayerState.Inventory.ActiveHotbarSlot;
            // The elapsed hours are counted from here; the upper bound below, a tenth of them, is
            // looser than the 1/25 rate it checks.
            double before = h.Session.Universe.Calendar.TotalHours;
            slot.Itemstack.Collectible.UpdateAndGetTransitionStates(h.Session.Sapi.World, slot);
            h.Run("wait 2400");
            slot.Itemstack.Collectible.UpdateAndGetTransitionStates(h.Session.Sapi.World, slot);
            var meat = slot.Itemstack.Attributes.GetTreeAttribute("contents").GetItemstack("0");
            var done = ((Vintagestory.API.Datastructures.FloatArrayAttribute)meat.Attributes.GetTreeAttribute("transitionstate")["transitionedHours"]).value[0];
            // 20 game hours pass; contents in a sealed can age at 1/25 of that (config preservedMultiplier).
            Assert.InRange(done, 0.01f, (float)(h.Session.Universe.Calendar.TotalHours - before) / 10);
        }

        [Fact]
        public void HotCanDroppedInWaterIsQuenched()
        {
            var h = new TestHost("003");
            Bench(h); Press(h, true); Cook(h, "canningtongs");
            var o = h.Run("place water-still-7 8 0 8", "tp 8.5 0 8.5", "drop", "wait 0.2");
            // Straight out of the cooker the can is still hot; dropped into water it is removed
            // within 0.2 s at the player's position.
            Assert.Contains("Removed 1x gardario:can-preserved-redmeat at 8.5, 0, 8.5", o);
        }

        [Fact]
        public void ThrownEmptyCanLandsAndDropsTheCan()
        {
            var h = new TestHost("003");
            var o = h.Run("tp 0.5 1 8.2", "place rock-granite 0 0 3", "hold can-empty 2", "use", "wait 1", "inv");
            // Thrown north (the player's view), it falls onto the rock and drops where it was before the hit.
            Assert.Contains("Dropped 1x gardario:can-empty at 0.5, 1.5, 5.2", o);
            // Only one of the two held cans was thrown, so one remains in hand, and the thrown
            // entity is left stuck and dead after dropping its can.
            Assert.Contains("hotbar 0*: 1x gardario:can-empty", o);
            Assert.Contains(h.Session.Sapi.server.Entities.Values, e => e is GardaRio.Entities.EntityThrownEmptyCan { Stuck: true, Alive: false });
        }

        [Fact]
        public void SecondThrownCanLandsTooAndBothArePickedUp()
        {
            var h = new TestHost("003");
            var o = h.Run("tp 0.5 1 8.2", "place rock-granite 0 0 3", "hold can-empty 2", "use", "wait 1", "use", "wait 1", "pickup can-empty", "pickup can-empty", "inv");
            // Each throw lands and drops a can item; after two pickups both are in hand and no can
            // item is left in the world.
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(o, "Dropped 1x gardario:can-empty at").Count);
            Assert.Contains("hotbar 0*: 2x gardario:can-empty", o);
            Assert.DoesNotContain(h.Session.Sapi.server.Entities.Values, e => e is EntityItem { Itemstack.Collectible.Code.Path: "can-empty" });
        }

        [Fact]
        public void BrokenPlacedCanIsPickedUpWithItsMealInTheTooltip()
        {
            var h = new TestHost("003");
            // Before pressing, the filled can's tooltip already lists its raw contents, 4 raw red
            // meat.
            Assert.Contains("Raw red meat x4", Bench(h) + h.Run("tooltip"));
            Press(h, true); Cook(h, "canningtongs");
            // "place held" puts the preserved can down as a block at (7,0,1); broken and picked
            // up, its tooltip still shows the meal and its nutrition.
            var o = h.Run("place held 7 0 1", "look 7 0 1", "break", "pickup can-preserved-redmeat", "tooltip");
            Assert.Contains("4 servings of Meaty stew", o);
            Assert.Contains("- Protein: 60 sat", o);
        }

        [Fact]
        public void ConfigValuesAreClampedAndApplied()
        {
            var h = new TestHost("003");
            // The default is 4 servings; the config written below holds values out of range on
            // purpose.
            Assert.Equal(4, GardaRio.Config.ModSystemCannedGoodsConfig.ServingsPerCan);
            var root = System.IO.Path.Combine(h.DataPath, "assets");
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, "gardario", "config"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "gardario", "config", "modconfig.json"), "{ \"servingsPerCan\": 9, \"preservedMultiplier\": 0, \"hotJarShatterChancePercent\": 150 }");
            // The new root under DataPath is added and scanned, and AssetsLoaded runs again so the
            // config is read from it.
            var assets = (AssetManager)h.Session.Sapi.Assets;
            assets.Roots.Add(root);
            assets.Scan();
            h.Session.Sapi.ModLoader.GetModSystem<GardaRio.Config.ModSystemCannedGoodsConfig>().AssetsLoaded(h.Session.Sapi);
            // Each value is clamped: 9 servings become 6, a multiplier of 0 becomes 1 and 150
            // percent becomes a chance of 1.
            Assert.Equal(6, GardaRio.Config.ModSystemCannedGoodsConfig.ServingsPerCan);
            Assert.Equal(1f, GardaRio.Config.ModSystemCannedGoodsConfig.PreservedMultiplier);
            Assert.Equal(1f, GardaRio.Config.ModSystemCannedGoodsConfig.HotJarShatterChance);
            h.Session.Shutdown();
            // After Shutdown the static value is back at its default of 4.
            Assert.Equal(4, GardaRio.Config.ModSystemCannedGoodsConfig.ServingsPerCan);
        }

        [Fact]
        public void PlacedPreservedCanKeepsItsMealAndGivesItBackAgedWhenBroken()
        {
            var h = new TestHost("003");
            Bench(h); Press(h, true); Cook(h, "canningtongs");
            var o = h.Run("place held 7 0 1", "inv");
            // Placing the can leaves hotbar slot 0 empty, and the client's block entity holds the
            // same meal name.
            Assert.DoesNotContain("hotbar 0*", o);
            var mirrored = (GardaRio.BlockEntities.BlockEntityPreservedCan)h.Session.Capi.client.Accessor.GetBlockEntity(new BlockPos(7, 0, 1));
            Assert.Equal("Meaty stew", mirrored.CanStack.Attributes.GetString("mealName"));
            h.Run("wait 2400", "look 7 0 1", "break");
            var can = System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<EntityItem>(h.Session.Sapi.server.Entities.Values), e => e.Itemstack.Collectible.Code.Path == "can-preserved-redmeat").Itemstack;
            // 2400 s is 20 game hours; the broken can still has 4 servings and its meal aged 20 /
            // 25 = 0.8 hours, inside 0.7 to 0.9.
            Assert.Equal(4f, can.Attributes.GetFloat("quantityServings"));
            var meat = can.Attributes.GetTreeAttribute("contents").GetItemstack("0");
            // 20 game hours placed; the meal ages at 1/25 of them (GetContainingTransitionModifierPlaced).
            var done = ((Vintagestory.API.Datastructures.FloatArrayAttribute)meat.Attributes.GetTreeAttribute("transitionstate")["transitionedHours"]).value[0];
            Assert.InRange(done, 0.7f, 0.9f);
        }

        [Fact]
        public void HotCanWithoutTongsIsDropped()
        {
            var h = new TestHost("003");
            Bench(h); Press(h, true);
            var o = Cook(h, "nothing");
            // Without tongs the hot can can't be held, so it never reaches hotbar slot 0.
            Assert.Contains("Requires tongs to hold", o);
            Assert.DoesNotContain("hotbar 0*: 1x gardario:can-preserved", o);
        }
    }
}
