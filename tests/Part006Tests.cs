// Part 006 (Seamarks beacons): one test per job through the host, then the rules they rest on.
using System;
using System.Linq;
using Seamarks;
using Seamarks.Beacon;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Xunit;

namespace Tests
{
    public class Part006Tests
    {
        /// <summary>
        /// Boots part 006 and lights an oil lamp at (3, 111, 0) by pouring lamp oil and using a
        /// firestarter, then empties the hand and runs any extra lines. Setup output is not
        /// returned, so callers read it from h.All.
        /// </summary>
        static TestHost LitOilLamp(params string[] more)
        {
            var h = new TestHost("006");
            h.Run("place seamarks:beacon-oillamp-unlit 3 111 0", "look 3 111 0", "hold game:bucket-lampoil", "use", "hold game:firestarter", "use", "hold nothing");
            h.Run(more);
            return h;
        }

        /// <summary>
        /// Reads the server's block entity at the position. The cast fails if that block entity is
        /// not a beacon.
        /// </summary>
        BlockEntityBeacon ServerBeacon(TestHost h, int x, int y, int z) => (BlockEntityBeacon)h.Session.Sapi.server.Accessor.GetBlockEntity(new BlockPos(x, y, z));

        [Fact]
        public void ServerCommandsTuneTheLookedAtBeacon()
        {
            var h = new TestHost("006");
            // Slash lines are server commands that act on the looked-at block. Looking at an empty
            // spot and then at a torch produces the two different errors.
            Assert.Contains("Error: You are not looking at a block.", h.Run("look 3 111 0", "/seamarksbeamcount 2"));
            Assert.Contains("Error: You are not looking at a beacon.", h.Run("place game:torch-basic-lit-up 5 111 0", "look 5 111 0", "/seamarksmech"));
            var o = h.Run("place seamarks:beacon-oillamp-unlit 3 111 0", "look 3 111 0", "/seamarksbeamcount 2", "/seamarksbeamwidth 0 200", "/seamarksbeamcolor 2 ff8800", "/seamarksbeamcolor 1 zzz", "/seamarksmech");
            Assert.Contains("Beacon set to 2 beam(s).", o);
            // A requested width of 200 comes back as 90, so the width is capped. Beam index 0
            // addresses all beams.
            Assert.Contains("All beams set to 90 degrees wide.", o);
            Assert.Contains("Beam 2 color set to #ff8800.", o);
            Assert.Contains("Error: Unknown color 'zzz'", o);
            Assert.Contains("Beacon rotation toggled.", o);
            Assert.True(ServerBeacon(h, 3, 111, 0).GetBehavior<BEBehaviorBeaconBeam>().IsMechanicallyActive);
        }

        [Fact]
        public void ClientCommandsAndTuningPanel()
        {
            var h = new TestHost("006");
            // Dot lines are client commands. Gaze has nothing to report before any oil lamp is
            // known.
            Assert.Contains("No OilLamp beacon known", h.Run(".seamarksgaze"));
            Assert.Contains("Quality: detail=1.00", h.Run(".seamarksbeam"));
            var gui = h.Run(".seamarkstune panel", "gui");
            Assert.Contains("[title] Seamarks Beam Tuning", gui);
            // 99.76 is the default unfocused length, the same value the Reset button restores
            // below.
            Assert.Contains("[slider] 99.76", gui);
            Assert.Contains("length = 50", h.Run(".seamarkstune length 50"));
            // BeamTuning is static and survives across tests, and tests run one at a time, so this
            // test ends with a reset to put the defaults back.
            Assert.Equal(50f, BeamTuning.Unfocused.Length);
            Assert.Contains("Error: Unknown key 'nope'", h.Run(".seamarkstune nope 1"));
            // Exactly one dialog is open, and its Reset button handler is invoked directly.
            h.Session.Capi.Platform.OpenedGuis.Single().SingleComposer.Buttons["Reset"]();
            Assert.Equal(99.76f, BeamTuning.Unfocused.Length);
            // The panel key toggles the panel, so pressing it again closes the dialog.
            Assert.Contains("No dialogs open", h.Run("key seamarkstunepanel", "gui"));
            Assert.Contains("reset to defaults", h.Run(".seamarkstune reset"));
        }

        [Fact]
        public void BeaconByHandLightsRefuelsAndTakesPrismAndPlates()
        {
            var h = LitOilLamp();
            Assert.Contains("Poured in 1 L of oil (6 h of fuel).", h.All);
            Assert.Contains("The beacon is lit (6 h of fuel).", h.All);
            // A freshly placed beacon faces -π/2 radians, checked to 3 decimal places.
            Assert.Equal(-MathF.PI / 2, ServerBeacon(h, 3, 111, 0).GetBehavior<BEBehaviorBeaconBeam>().HeadingRad, 3);
            // Two silver plates are held but one use fits only one. Gold is then refused because
            // the reflector is already plated with silver.
            var o = h.Run("hold game:metalplate-silver 2", "use", "hold game:metalplate-gold", "use", "hold seamarks:prism", "use", "info");
            Assert.Contains("Silver plate fitted (1 plates).", o);
            Assert.Contains("The reflector is plated with Silver; use the same metal.", o);
            Assert.Contains("Prism fitted.", o);
            Assert.Contains("Reflector plates: 1/4 (Silver)", o);
            // Sneak-using with an empty hand takes the prism off. A second silver plate is fitted,
            // an empty-hand use puts the lamp out, and breaking drops the lamp together with both
            // fitted plates.
            o = h.Run("hold nothing", "sneak on", "use", "sneak off", "hold game:metalplate-silver", "use", "hold nothing", "use", "break");
            Assert.Contains("Prism taken off.", o);
            Assert.Contains("The beacon is put out.", o);
            Assert.Contains("Dropped 1x seamarks:beacon-oillamp-unlit", o);
            Assert.Contains("Dropped 2x game:metalplate-silver", o);
        }

        [Fact]
        public void FireBeaconBurnsOutAndRainDousesIt()
        {
            var h = new TestHost("006");
            // Using an empty hand on the unlit fire beacon only prompts for a torch. One firewood
            // adds 2 h of fuel, and the torch lights it.
            var o = h.Run("place seamarks:beacon-fire-unlit 0 111 3", "look 0 111 3", "hold nothing", "use", "hold game:firewood", "use", "hold game:torch-basic-lit-up", "use", "info");
            Assert.Contains("Light this beacon with a torch.", o);
            Assert.Contains("Fuel added (2 h). Light it with a torch.", o);
            Assert.Contains("Willow match beacon (lit)", o);
            // Once the 2 h of fuel run out, the fuel reads 0 and the block swaps back to its unlit
            // code.
            Assert.Contains("Fuel: 0 h", h.Run("wait 245", "info"));
            Assert.Equal("seamarks:beacon-fire-unlit", h.Session.Sapi.server.Accessor.GetBlock(new BlockPos(0, 111, 3)).Code.ToString());
            // Rain puts the relit beacon out before its fuel is used, so more than 1 h is left.
            h.Run("hold game:firewood", "use", "hold game:torch-basic-lit-up", "use", "rain 1", "wait 60");
            Assert.False(ServerBeacon(h, 0, 111, 3).IsBurning);
            Assert.True(ServerBeacon(h, 0, 111, 3).RemainingFuelHours > 1f);
        }

        [Fact]
        public void ServerSyncsVisibleBeaconsAndSavesRegistry()
        {
            var h = LitOilLamp();
            var client = h.Session.Capi.Loader.GetModSystem<SeamarksModSystem>().Client;
            // The lit lamp is synced into the client's registry without any explicit request.
            Assert.Single(client.Registry.All);
            Assert.Contains("seamarks:beaconregistry", h.Run("save"));
            var saved = Vintagestory.API.Util.SerializerUtil.Deserialize<BeaconFullSyncPacket>(h.Session.Universe.SaveData["seamarks:beaconregistry"]);
            Assert.Equal(3, saved.Beacons.Single().Pos.X);
            // The hand is empty after the helper, so this use puts the lamp out and the client
            // registry empties.
            h.Run("use");
            Assert.Empty(client.Registry.All);
            h.Run("use");
            ((Vintagestory.Server.ServerEventManager)h.Session.Sapi.server.Events).TriggerPlayerNowPlaying(h.Session.ServerPlayer);
            h.Session.Pump();
            Assert.Single(client.Registry.All);
            // Teleporting 3000 blocks away and waiting removes the beacon from the client
            // registry.
            h.Run("tp 3000 111 0", "wait 2.5");
            Assert.Empty(client.Registry.All);
        }

        [Fact]
        public void ClientRenderersAndGazeRunAtNight()
        {
            var h = new TestHost("006");
            // Twelve hours are added to the calendar so the beacon is checked at night.
            h.Session.Universe.Calendar.totalHours += 12;
            h.Run("place seamarks:beacon-oillamp-unlit 3 111 0", "look 3 111 0", "hold game:bucket-lampoil", "use", "hold game:firestarter", "use");
            int meshes = h.Session.Capi.Platform.MeshesRendered;
            var o = h.Run("look 3 111 0", "wait 2", ".seamarksbeam", ".seamarksgaze");
            Assert.Contains("Beacon point lights: 2 active across 1 beacon(s)", o);
            Assert.Contains("verdict=True", o);
            Assert.True(h.Session.Capi.Platform.MeshesRendered > meshes);
            // Gazing at the lit beacon plays the eye-shield animation on the player entity.
            Assert.True(h.Session.ServerPlayer.Entity.AnimManager.IsAnimationActive(BeaconGaze.EyeShieldAnimationCode));
        }

        [Fact]
        public void FuelPoolIsCapped()
        {
            // After lighting, oil is poured three more times, so the fourth use reports a full
            // pool. Firewood adds nothing to an oil lamp.
            var h = LitOilLamp("hold game:bucket-lampoil", "use", "use", "use");
            Assert.Contains("The beacon's fuel is full.", h.Run("use"));
            Assert.DoesNotContain("Fuel added", h.Run("hold game:firewood", "use"));
            h.Run("place seamarks:beacon-fire-unlit 0 111 3", "look 0 111 3", "hold game:firewood 13", "use", "use", "use", "use", "use", "use", "use", "use", "use", "use", "use", "use");
            // Twelve firewood at 2 h each make 24 h, so the thirteenth is refused at the 24 h cap.
            Assert.Contains("No room for that fuel (holds 24 h).", h.Run("use"));
        }

        [Fact]
        public void BeaconStateSurvivesReload()
        {
            var h = LitOilLamp();
            // The live beacon's state is written to a tree, and a new block entity at the same
            // position is loaded from it and initialized, much as a reload would do.
            var tree = new Vintagestory.API.Datastructures.TreeAttribute();
            ServerBeacon(h, 3, 111, 0).ToTreeAttributes(tree);
            var acc = h.Session.Sapi.server.Accessor;
            var loaded = (BlockEntityBeacon)acc.CreateBlockEntity("BlockEntityBeacon", new BlockPos(3, 111, 0));
            loaded.FromTreeAttributes(tree, h.Session.Sapi.server);
            loaded.Initialize(h.Session.Sapi);
            Assert.True(loaded.IsBurning);
            Assert.Equal(BeaconTier.OilLamp, loaded.Tier);
            // The reloaded entity keeps burning on its restored fuel until this wait runs it out,
            // and the block then reverts to unlit.
            h.Run("wait 721");
            Assert.False(loaded.IsBurning);
            Assert.Equal("seamarks:beacon-oillamp-unlit", acc.GetBlock(new BlockPos(3, 111, 0)).Code.ToString());
        }
    }
}
