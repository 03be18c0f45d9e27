// Plain stand-in for the game's health behaviour.
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorHealth : EntityBehavior
    {
        public EntityBehaviorHealth(Entity entity) : base(entity) { }
        public float Health = 15, MaxHealth = 15;
        public override string PropertyName() => "health";
    }
}
