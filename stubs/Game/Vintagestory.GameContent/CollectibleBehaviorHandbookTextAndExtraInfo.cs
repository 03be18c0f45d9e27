// Plain stand-in for the game's handbook page text: the storable info lists the containers a stack fits in.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class CollectibleBehaviorHandbookTextAndExtraInfo : CollectibleBehavior
    {
        public CollectibleBehaviorHandbookTextAndExtraInfo(CollectibleObject collObj) : base(collObj) { }

        /// <summary>Names of the liquid containers among allStacks that can hold the stack.</summary>
        public virtual List<string> addStorableInfo(ItemStack stack, ItemStack[] allStacks) =>
            allStacks.Where(s => s?.Collectible?.GetCollectibleInterface<ILiquidInterface>() != null).Select(s => s.GetName()).ToList();
    }
}
