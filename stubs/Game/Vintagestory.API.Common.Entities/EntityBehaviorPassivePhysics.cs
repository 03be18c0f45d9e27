// Plain stand-in for the game's passive physics of entities (dropped items, projectiles): its physics tick (motion is not simulated).
namespace Vintagestory.API.Common.Entities
{
    public class EntityBehaviorPassivePhysics : EntityBehavior
    {
        public EntityBehaviorPassivePhysics(Entity entity) : base(entity) { }
        public Entity Entity => entity;
        public override string PropertyName() => "passivephysics";
        public virtual void OnPhysicsTick(float dt) => MotionAndCollision(entity.Pos, dt);
        public void MotionAndCollision(EntityPos pos, float dt) { }
    }
}
