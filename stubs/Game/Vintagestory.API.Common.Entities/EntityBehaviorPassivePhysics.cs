// Plain stand-in for the game's physics of entities that do not move by themselves (dropped items, projectiles): gravity, then motion moves the position.
namespace Vintagestory.API.Common.Entities
{
    public class EntityBehaviorPassivePhysics : EntityBehavior
    {
        public EntityBehaviorPassivePhysics(Entity entity) : base(entity) { }
        public Entity Entity => entity;
        public override string PropertyName() => "passivephysics";
        public override void OnGameTick(float deltaTime) => MotionAndCollision(entity.Pos, deltaTime);
        public virtual void MotionAndCollision(EntityPos pos, float dt)
        {
            if (!entity.OnGround) pos.Motion.Y -= 0.04 * dt * 60;
            pos.X += pos.Motion.X * dt * 60; pos.Y += pos.Motion.Y * dt * 60; pos.Z += pos.Motion.Z * dt * 60;
        }
        public virtual void OnPhysicsTick(float dt) => MotionAndCollision(entity.Pos, dt);
    }
}
