// Part 004 Shipwright patches as the start installs them: reach, respawn and selection measured where a ship is, not at
// the far-off slot its blocks are stored in.
using RenteVo.Shipwright;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Builds a chunky ship over a mini-dimension and checks that server reach, bed respawn and
    /// client ray selection treat the ship's blocks as lying where the ship entity is, not at their
    /// stored slot coordinates. Every test here uses SubId, so Origin is the stored position of the
    /// ship's local block 0, 0, 0 in each of them. Moving or rotating the ship changes only the
    /// entity position or the dimension's pose; the stored block positions the assertions compare
    /// stay put.
    /// </summary>
    public class Part004ShipReachTests
    {
        /// <summary>
        /// Origin comes from SubId: 1_000_001 % 4096 = 577 and 1_000_001 / 4096 = 244, so the
        /// stored origin is X 8192 + 577 × 16384, Z 8192 + 244 × 16384, at Y 40960 in dimension 1.
        /// </summary>
        const int SubId = 1_000_001;
        /// <summary>The stored position of the ship's local block (0, 0, 0).</summary>
        static readonly BlockPos Origin = new BlockPos(8192 + SubId % 4096 * 16384, 40960, 8192 + SubId / 4096 * 16384, 1);

        /// <summary>
        /// The dimension and the entity share one world point, and the entity goes into
        /// LoadedEntities so the world's entity lookups find it.
        /// </summary>
        static EntityChunkyShip Ship(ICoreServerAPI sapi, double x, double y, double z)
        {
            var dim = sapi.World.BlockAccessor.CreateMiniDimension(new Vec3d(x, y, z));
            sapi.Server.SetMiniDimension(dim, SubId);
            var ship = new EntityChunkyShip();
            ship.Pos.SetPos(x, y, z);
            ship.AssociateWithDimension(dim);
            sapi.World.LoadedEntities[ship.EntityId] = ship;
            return ship;
        }

        [Fact]
        public void ReachToAShipBlockIsMeasuredWhereTheShipIs()
        {
            var h = new TestHost("004");
            var player = h.Session.ServerPlayer;
            player.Entity.Pos.SetPos(10, 112, 10);
            var ship = Ship(h.Session.Sapi, 10, 112, 12);
            // The player stands 2 blocks from the ship, so the origin block is in range even
            // though its stored coordinates are far away.
            Assert.True(ServerPlayer.isInInteractionRangeOf(player, h.Session.Sapi.World.BlockAccessor, Origin, 0));
            // Only the ship moves, to 28 blocks off; the stored block is unchanged but is now out
            // of range.
            ship.Pos.SetPos(10, 112, 40);
            Assert.False(ServerPlayer.isInInteractionRangeOf(player, h.Session.Sapi.World.BlockAccessor, Origin, 0));
        }

        [Fact]
        public void RespawnAfterSleepingInAShipBedLandsOnTheShip()
        {
            var h = new TestHost("004");
            var player = h.Session.ServerPlayer;
            Ship(h.Session.Sapi, 100, 112, 200);
            var anchor = new TreeAttribute();
            // The anchor names the ship's slot and a local cell, and the spawn is the ship
            // position plus that offset plus 0.5: 100 + 2 + 0.5, 112 + 1 + 0.5, 200 + 3 + 0.5.
            anchor.SetInt("subDimId", SubId); anchor.SetInt("localX", 2); anchor.SetInt("localY", 1); anchor.SetInt("localZ", 3);
            player.Entity.WatchedAttributes["raBedRespawn"] = anchor;
            var spawn = player.GetSpawnPosition(false);
            Assert.Equal((102.5, 113.5, 203.5), (spawn.X, spawn.Y, spawn.Z));
        }

        /// <summary>
        /// A minimal intersection supplier whose only job is to hand the client block accessor to
        /// the ray trace.
        /// </summary>
        class Supplier : IWorldIntersectionSupplier { public IBlockAccessor blockAccessor { get; set; } }

        [Fact]
        public void LookingAtAShipSelectsItsBlock()
        {
            var h = new TestHost("004");
            var world = h.Session.Capi.client;
            var dim = world.BlockAccessor.CreateMiniDimension(new Vec3d(10, 112, 12));
            // On the client the dimension is tied to SubId directly rather than registered through
            // the server.
            dim.SetSubDimensionId(SubId);
            var ship = new EntityChunkyShip();
            ship.Pos.SetPos(10, 112, 12);
            ship.AssociateWithDimension(dim);
            world.LoadedEntities[ship.EntityId] = ship;
            // The ship's local block (0, 0, 0) is stone, stored far off in its slot.
            var stored = new BlockPos(0, 0, 0, 0);
            dim.AdjustPosForSubDimension(stored);
            stored.SetDimension(1);
            dim.SetBlock(world.GetBlock(new AssetLocation("game:stonebricks-granite")).BlockId, stored);
            BlockSelection sel = null; EntitySelection esel = null;
            // The ray starts at z 10.5 and reaches z 14.5, crossing the ship at z 12.
            var ray = new Ray { origin = new Vec3d(10.5, 112.5, 10.5), dir = new Vec3d(0, 0, 4) };
            new GameMain(world).RayTraceForSelection(new Supplier { blockAccessor = world.BlockAccessor }, ray, ref sel, ref esel);
            Assert.Equal(stored, sel?.Position);
            // The ray travels toward +Z, so it enters the block through its north face.
            Assert.Equal(BlockFacing.NORTH, sel.Face);
        }

        [Fact]
        public void LookingAtAYawedPitchedAndRolledShipSelectsTheBlockAimedAt()
        {
            var h = new TestHost("004");
            var world = h.Session.Capi.client;
            var dim = world.BlockAccessor.CreateMiniDimension(new Vec3d(10, 112, 12));
            dim.SetSubDimensionId(SubId);
            var ship = new EntityChunkyShip();
            ship.Pos.SetPos(10, 112, 12);
            ship.AssociateWithDimension(dim);
            world.LoadedEntities[ship.EntityId] = ship;
            // Two stone blocks, local (0, 0, 0) and (4, 0, 0); the ship is turned about all three axes.
            int stone = world.GetBlock(new AssetLocation("game:stonebricks-granite")).BlockId;
            BlockPos Stored(int x) { var p = new BlockPos(x, 0, 0, 0); dim.AdjustPosForSubDimension(p); p.SetDimension(1); return p; }
            dim.SetBlock(stone, Stored(0));
            dim.SetBlock(stone, Stored(4));
            // Yaw, pitch and roll are set only on the dimension's pose; no stored block moves.
            dim.CurrentPos.Yaw = 0.7f; dim.CurrentPos.Pitch = 0.4f; dim.CurrentPos.Roll = -0.3f;
            // Aim from three blocks away at where the centre of block (4, 0, 0) is.
            Vec3d target = RenteVo.Shipwright.Util.MiniDimCoords.LocalArrayToWorld(4.5, 0.5, 0.5, dim);
            // The ray runs along +Z from 3 blocks short of that point, and the expected hit is
            // block 4, not block 0.
            var ray = new Ray { origin = new Vec3d(target.X, target.Y, target.Z - 3), dir = new Vec3d(0, 0, 4) };
            BlockSelection sel = null; EntitySelection esel = null;
            new GameMain(world).RayTraceForSelection(new Supplier { blockAccessor = world.BlockAccessor }, ray, ref sel, ref esel);
            Assert.Equal(Stored(4), sel?.Position);
        }
    }
}
