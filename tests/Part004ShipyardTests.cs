// Part 004 shipyard and ship: readiness and survey of a yard over water, the Sanctification
// launching it into a ship entity, and the ship sailing, steering, seating, rooms and its saved position.
using System;
using System.Linq;
using RenteVo;
using RenteVo.Shipwright;
using RenteVo.Shipwright.Fixtures;
using RenteVo.Shipwright.Rooms;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Xunit;

namespace Tests
{
    public class Part004ShipyardTests
    {
        /// <summary>Boots with DevMode (the /ra tree) and builds a 5x5 plank deck with a dormant wheel
        /// and sails over ten blocks of water, registered as a shipyard zone.</summary>
        static (TestHost h, ProtectedZone zone) Yard()
        {
            var h = TestHost.WithModConfig(new[] { "004" }, null, ("rentevo.json", "{ \"DevMode\": true }"));
            var sapi = h.Session.Sapi;
            var ba = sapi.World.BlockAccessor;
            int Id(string code) => sapi.World.GetBlock(new AssetLocation(code)).Id;
            for (int x = 8; x <= 12; x++)
                for (int z = 8; z <= 12; z++)
                {
                    for (int y = 100; y <= 109; y++) ba.SetBlock(Id("game:water-still-7"), new BlockPos(x, y, z));
                    ba.SetBlock(Id("game:planks-oak-ud"), new BlockPos(x, 110, z));
                }
            ba.SetBlock(Id("rentevo:shipwright-dormant-wheel"), new BlockPos(10, 111, 10));
            ba.SetBlock(Id("rentevo:shipwright-dormant-sails"), new BlockPos(11, 111, 10));
            var reg = sapi.ModLoader.GetModSystem<ProtectedZoneRegistry>(true);
            var zone = new ProtectedZone { Id = reg.AllocateZoneId(), Kind = ZoneKind.ShipyardBuild, CentroidX = 10, CentroidY = 111, CentroidZ = 10, HalfExtentXZ = 2, HalfExtentY = 1 };
            Assert.True(reg.TryRegisterZone(zone, OverlapPolicy.None, out _));
            return (h, zone);
        }

        static EntityChunkyShip Launch(TestHost h)
        {
            // The ritual: a drink in the yard, three jumps, then into the water.
            Assert.Contains("intoxication: 0.3", h.Run("tp 10.5 111 10.5", "hold game:jug-cider", "use 1", "watched intoxication"));
            h.Run("jump", "jump", "jump", "tp 9.5 105 9.5", "wait 0.5");
            return ((IServerWorldAccessor)h.Session.Sapi.World).LoadedEntities.Values.OfType<EntityChunkyShip>().Single();
        }

        /// <summary>The world Y where the cells one above the ship's deck (local y 1) show now.</summary>
        static int DeckUp(EntityChunkyShip ship) => (int)Math.Floor(ship.Pos.Y + 1.5);

        [Fact]
        public void ReadinessAndSurveyReadTheYard()
        {
            var (h, zone) = Yard();
            Assert.Contains("ready for the Sanctification", h.Run("tp 10.5 111 10.5", "wait 3"));
            string survey = h.Run("/ra ship shipyard survey " + zone.Id);
            Assert.Contains("HullBlocks=27 BoatLike=True", survey);
            Assert.Contains("WheelCount=1 SailCount=1", survey);
            Assert.Contains("Ready=True", survey);
            // A rock under the frame blocks one column: the water check fails there.
            h.Session.Sapi.World.BlockAccessor.SetBlock(h.Session.Sapi.World.GetBlock(new AssetLocation("game:rock-granite")).Id, new BlockPos(8, 109, 8));
            survey = h.Run("/ra ship shipyard survey " + zone.Id);
            Assert.Contains("WaterOk=False ColumnsChecked=25 ColumnsFailed=1", survey);
            Assert.Contains("Ready=False", survey);
        }

        [Fact]
        public void SanctificationLaunchesTheYardWithItsFixturesAwakened()
        {
            var (h, _) = Yard();
            var ship = Launch(h);
            // Launched with its deck on the water; its weight then takes it down toward its waterline.
            Assert.Equal((8.0, 8.0), (ship.Pos.X, ship.Pos.Z));
            Assert.InRange(ship.Pos.Y, 109.0, 111.0);
            // The build left the yard for the ship's mini-dimension; its dormant fixtures woke up.
            Assert.Equal(0, h.Session.Sapi.World.BlockAccessor.GetBlock(new BlockPos(10, 110, 10)).Id);
            var anchors = ShipFixtureRegistry.GetAnchors(ship.Dimension.subDimensionId);
            Assert.Single(anchors.OfType<BlockEntityWheelAnchor>());
            Assert.Single(anchors.OfType<BlockEntitySailAnchor>());
        }

        [Fact]
        public void CarvedOarsArePlacedLaunchedAndRowed()
        {
            var (h, zone) = Yard();
            (zone.CentroidY, zone.HalfExtentY) = (112, 2);
            Assert.Contains("Shipwright's Oars pops off into your hands", h.Run("tp 0.5 111 0.5", "place game:planks-oak-ud 3 110 0", "look 3 110 0",
                "/ra idol placeshape shipwright-oars master", "wait 3"));
            h.Run("place held 11 111 12");
            var ship = Launch(h);
            Assert.Contains("You take the oar", h.Run("tp 10.5 112 10.5", "hold nothing", $"look 11 {DeckUp(ship)} 12", "use"));
            for (int i = 0; i < 3; i++) h.Run("steer forward", "wait 1.9", "steer none", "wait 0.1");
            Assert.True(ship.Pos.Z > 9);
        }

        [Fact]
        public void ShipSailsSteersSeatsHasRoomsAndKeepsItsPosition()
        {
            var (h, _) = Yard();
            var ship = Launch(h);
            int sub = ship.Dimension.subDimensionId;
            // The helm by hand: look at the ship's sails and wheel (blocks of its sub-dimension), raise, take the helm, steer.
            Assert.Contains("You raise the sails", h.Run("tp 10.5 112 12.5", $"look 11 {DeckUp(ship)} 10", "use"));
            Assert.Contains("You take the helm", h.Run($"look 10 {DeckUp(ship)} 10", "use"));
            h.Run("steer left", "wait 3");
            Assert.Contains($"Ship #{ship.EntityId} CLIENT-side pose", h.Run("/ra ship pose-dump-client"));
            Assert.True(ship.Pos.Z > 8.5);
            Assert.True(ship.Pos.Yaw > 0.1f);
            Assert.True(ShipRoomCache.Instance.SnapshotForDiagnostics().ContainsKey(sub));
            Assert.Contains("rentevo:ship-position-index", h.Run("save"));
            ShipPositionIndex.LoadSnapshot(null);
            ((Vintagestory.Server.ServerEventManager)h.Session.Sapi.server.Events).TriggerSaveGameLoaded();
            Assert.Equal(ship.Pos.Z, ShipPositionIndex.Get(ship.EntityId)!.Z, 3);
        }
    }
}
