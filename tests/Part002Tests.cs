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
    }
}
