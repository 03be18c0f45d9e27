// Plain stand-in for the game's hunger behaviour: saturation kept in the watched "hunger" tree.
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorHunger : EntityBehavior
    {
        public EntityBehaviorHunger(Entity entity) : base(entity) { }
        public float Saturation => entity.WatchedAttributes.GetTreeAttribute("hunger")?.GetFloat("currentsaturation") ?? 0;
        public float MaxSaturation => entity.WatchedAttributes.GetTreeAttribute("hunger")?.GetFloat("maxsaturation", 1500) ?? 1500;
        public override string PropertyName() => "hunger";
    }
}
