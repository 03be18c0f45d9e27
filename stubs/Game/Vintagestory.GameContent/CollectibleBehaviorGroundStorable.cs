// Plain stand-in for the game's ground-storable item behaviour: how the item is laid down as a pile (its JSON properties).
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public class CollectibleBehaviorGroundStorable : CollectibleBehavior
    {
        public GroundStorageProperties StorageProps;
        public CollectibleBehaviorGroundStorable(CollectibleObject collObj) : base(collObj) { }
        public override void Initialize(JsonObject properties) { base.Initialize(properties); StorageProps = properties?.AsObject<GroundStorageProperties>(); }
    }
}
