// Plain stand-in for the game's own content mod: registers the game classes the stand-in provides.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class GameContentStandIn : ModSystem
    {
        public override double ExecuteOrder() => 0;
        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("BlockSmeltingContainer", typeof(BlockSmeltingContainer));
            api.RegisterBlockClass("BlockSmeltedContainer", typeof(BlockSmeltedContainer));
            api.RegisterItemClass("ItemFirestarter", typeof(ItemFirestarter));
            api.RegisterItemClass("ItemMetalPlate", typeof(ItemMetalPlate));
            api.RegisterBlockClass("BlockLiquidContainerBase", typeof(BlockLiquidContainerBase));
            api.RegisterBlockBehaviorClass("CanIgnite", typeof(BlockBehaviorCanIgnite));
        }
    }
}
