// Plain stand-in for the game's wearable behaviour: marks clothing and armour collectibles.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class CollectibleBehaviorWearable : CollectibleBehavior
    {
        public CollectibleBehaviorWearable(CollectibleObject collObj) : base(collObj) { }
    }
}
