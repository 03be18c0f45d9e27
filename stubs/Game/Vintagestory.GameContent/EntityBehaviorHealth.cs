// Plain stand-in for the game's health behaviour: received damage lowers Health.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorHealth : EntityBehavior
    {
        public float Health = 15;
        public float MaxHealth = 15;
        public EntityBehaviorHealth(Entity entity) : base(entity) { }
        public override string PropertyName() => "health";
        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { Health -= damage; }
    }
}
