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
    
        [Fact]
        public void HearthHeapRoastsSmeltsPuddlesAndCools()
        {
            var h = new TestHost("002");
            Assert.Contains("Structure complete", h.Run("place game:stonebricks-granite 19 111 19", "place game:stonebricks-granite 21 111 19",
                "place industrialstory:hearthheap 20 111 19", "place industrialstory:reverbhatch-north 20 111 20", "look 20 111 20", "use"));
            var heap = Be<BlockEntityHearthHeap>(h, 20, 111, 19);
            var world = h.Session.Sapi.World;
            ItemStack Stack(string code) => new ItemStack(world.GetItem(new AssetLocation(code)));
            Assert.True(heap.TryAddProcessable(Stack("game:nugget-galena")));
            Assert.False(heap.TryAddProcessable(Stack("industrialstory:ingot-pigiron")));
            Assert.Contains("Roasting: 51%", h.Run("wait 490", "look 20 111 19", "info"));
            Assert.Contains("1x Roasted galena (1400°C)", h.Run("wait 480", "info"));
            Assert.True(heap.TryAddProcessable(heap.TakeItem()));
            Assert.Contains("5 units of molten Lead", h.Run("wait 961", "info"));
            Assert.Contains("Used industrialstory:multiblock-dummy", h.Run("place industrialstory:castingsand-axe 21 110 19", "sneak on", "hold game:hammer-iron", "look 21 111 19", "use"));
            Assert.Contains("5/100 units of Lead", h.Run("look 21 110 19", "info"));
            Assert.Equal(HearthSlotCategory.Empty, heap.Category);
            Assert.True(heap.TryAddProcessable(Stack("industrialstory:ingot-pigiron")));
            Assert.Contains("Puddling: 0%", h.Run("wait 250", "look 20 111 19", "info"));
            Assert.Contains("1x Rough wrought iron ingot", h.Run("wait 1200", "info"));
            // Half an hour without heat takes 500 / 2 degrees off.
            Assert.Matches(@"\(11[45]\d°C\)", h.Run("look 19 111 19", "break", "wait 60", "look 20 111 19", "info"));
        }
    }
}
