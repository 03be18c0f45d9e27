// Part 004 Shipwright patches (second half): the start installs them and each finds its target in the stand-in.
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Checks that part 004's start leaves Harmony patches on a set of game methods, and that two
    /// patches change behaviour on a ship: a watering can filled from a bucket stored in a
    /// mini-dimension, and a crucible placed in a ship cell. Patches counts prefixes, postfixes and
    /// transpilers together, so each check says only that at least that many patches are present,
    /// not which kind.
    /// </summary>
    public class Part004ShipPatchTests
    {
        /// <summary>
        /// Harmony gives null patch info for a method that was never patched, and that counts as 0.
        /// </summary>
        static int Patches(System.Type t, string name)
        {
            var info = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(t, name));
            return info == null ? 0 : info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count;
        }

        [Fact]
        public void TheStartInstallsTheShipPatchesOnTheirTargets()
        {
            var h = new TestHost("004");
            // Both wordings of an install failure are ruled out in the startup log.
            Assert.DoesNotContain("install failed", h.All);
            Assert.DoesNotContain("failed to install", h.All);
            Assert.True(Patches(typeof(BlockEntityGroundStorage), "OnPlayerInteractStart") > 0);
            Assert.True(Patches(typeof(InventoryBase), "GetTransitionSpeedMul") > 0);
            Assert.True(Patches(typeof(BlockEntityBeehive), "OnScanForEmptySkep") > 0);
            // The forge renderer and the trapdoor toggle each need more than one patch.
            Assert.True(Patches(typeof(ForgeContentsRenderer), "OnRenderFrame") > 1);
            Assert.True(Patches(typeof(BEBehaviorTrapDoor), "ToggleDoorState") > 1);
            Assert.True(Patches(typeof(BlockSign), "TryPlaceBlock") > 0);
        }

        [Fact]
        public void AWateringCanRefillsFromABucketOfWaterOnAShip()
        {
            var h = new TestHost("004");
            var sapi = h.Session.Sapi;
            var dim = sapi.World.BlockAccessor.CreateMiniDimension(new Vec3d(10, 112, 12));
            sapi.Server.SetMiniDimension(dim, 1_000_001);
            // The mini-dimension is registered under sub-dimension 1_000_001, and its local cell
            // 0, 0, 0 is turned into the stored, dimension-1 position the bucket goes to.
            var pos = new BlockPos(0, 0, 0, 0);
            dim.AdjustPosForSubDimension(pos);
            pos.SetDimension(1);
            dim.SetBlock(sapi.World.GetBlock(new AssetLocation("game:bucket-empty")).BlockId, pos);
            var bucket = (BlockEntityBucket)dim.GetBlockEntity(pos);
            // The bucket starts with 1000 water items, so 500 remain once the can has filled.
            bucket.Inventory[0].Itemstack = new ItemStack(sapi.World.GetItem(new AssetLocation("game:waterportion")), 1000);
            // A watering can block is built and registered here, not loaded from assets.
            var can = new BlockWateringCan { Code = new AssetLocation("rentevo:testwateringcan") };
            sapi.server.AddBlock(can);
            var slot = h.Session.ServerPlayer.InventoryManager.ActiveHotbarSlot;
            slot.Itemstack = new ItemStack(can);
            var handling = EnumHandHandling.NotHandled;
            // The can is used on the bucket's stored position from the top face.
            can.OnHeldInteractStart(slot, h.Session.ServerPlayer.Entity, new BlockSelection { Position = pos, Face = BlockFacing.UP }, null, true, ref handling);
            // A full can is 5 litres (500 items at 100 a litre) and its whole watering time.
            Assert.Equal(500, bucket.Inventory[0].Itemstack.StackSize);
            Assert.Equal(can.CapacitySeconds, slot.Itemstack.Attributes.GetFloat("wateringSeconds"));
        }

        [Fact]
        public void ACrucibleOnAShipDeckNeedsSolidGroundBelow()
        {
            var h = new TestHost("004");
            // A cell in the ship slots (sub-dimension id 1228800) with air below it.
            Assert.Contains("Could not place game:crucible-burned: requiresolidground", h.Run("place game:crucible-burned 100 5 4915200"));
            // Granite under the cell gives the crucible solid ground, and the same placement then
            // succeeds.
            h.Run("place game:rock-granite 100 4 4915200");
            Assert.Contains("Placed game:crucible-burned", h.Run("place game:crucible-burned 100 5 4915200"));
        }
    }
}
