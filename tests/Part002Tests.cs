using System.IO;
using System.Linq;
using IndustrialStory;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    public class Part002Tests
    {
        static T Be<T>(TestHost h, int x, int y, int z) where T : BlockEntity => h.Session.Sapi.World.BlockAccessor.GetBlockEntity(new BlockPos(x, y, z)) as T;

        [Fact]
        public void CastExportAndSilverGrade()
        {
            var h = new TestHost("002");
            Assert.Contains("No dynamically stamped casting sand", h.Run("tp 0.5 111 0.5", "/amcastexport"));
            var reply = h.Run("place industrialstory:castingsand-axe 2 111 2", "/amcastexport");
            var file = reply.Split('\n').Last();
            Assert.Contains("\"voxel1-0-0\"", File.ReadAllText(file));
            Assert.Contains("Set silver content to 25 per 100", h.Run("hold game:nugget-galena 3", "/amsilvergrade 25"));
            Assert.Equal(0.25, h.Session.PlayerState.Inventory.ActiveHotbarSlot.Itemstack.Attributes.GetDouble("silverGrade"));
            Assert.Contains("Error: Held item must be", h.Run("hold game:charcoal", "/amsilvergrade 10"));
        }
    
        static readonly string[] BlastFurnace =
        {
            "place game:stonebricks-granite 10 111 9", "place game:stonebricks-granite 9 112 9", "place game:stonebricks-granite 11 112 9",
            "place industrialstory:blastfurnace-north 10 111 10", "look 10 111 10", "use"
        };

        [Fact]
        public void MultiblockFormsAndDismantles()
        {
            var h = new TestHost("002");
            Assert.Contains("Structure incomplete: 3 blocks", h.Run("place industrialstory:blastfurnace-north 10 111 10", "look 10 111 10", "use"));
            Assert.Contains("Structure complete", h.Run(BlastFurnace));
            var dummy = Be<BEMultiblockDummy>(h, 9, 112, 9);
            Assert.Equal(EnumMultiblockIO.AirInput, dummy.IOType);
            Assert.Contains("Ready for a charge", h.Run("look 9 112 9", "info"));
            var broke = h.Run("break", "look 11 112 9", "info", "look 10 111 10", "info");
            Assert.Contains("Dropped 1x game:stonebricks-granite", broke);
            Assert.Contains("Granite bricks", broke);
            Assert.Contains("The structure is not formed.", broke);
        }

        [Fact]
        public void BlastFurnaceChargesSmeltsAndTaps()
        {
            var h = new TestHost("002");
            h.Run(BlastFurnace);
            var charged = h.Run("tp 10.5 114 9.5", "hold game:nugget-hematite 40", "drop", "hold game:charcoal 4", "drop", "hold game:lime 1", "drop", "wait 2", "info");
            Assert.Contains("Charge: 200/2400 units of Pig iron ore", charged);
            var be = Be<BlockEntityBlastFurnace>(h, 10, 111, 10);
            be.TryIgnite();
            Be<BEMultiblockDummy>(h, 9, 112, 9).BlowAirInto(h.Session.Sapi.World, new BlockPos(9, 112, 9), 0.3f, BlockFacing.NORTH);
            var tree = new Vintagestory.API.Datastructures.TreeAttribute();
            be.ToTreeAttributes(tree);
            Assert.Equal(0.3f, tree.GetFloat("extraOxygenRate"));
            Assert.Contains("Molten: 200 units of Pig iron", h.Run("wait 200", "info"));
            Assert.False(be.TryTapMoltenMetal(h.Session.ServerPlayer));
            h.Run("place industrialstory:castingsand-channel 10 110 11", "place industrialstory:castingsand-axe 9 110 11", "place industrialstory:castingsand-axe 11 110 11");
            Assert.True(be.TryTapMoltenMetal(h.Session.ServerPlayer));
            Assert.Equal(0, be.MoltenUnits);
            Assert.Contains("100/100 units of Pig iron", h.Run("look 11 110 11", "info"));
        }
    }
}
