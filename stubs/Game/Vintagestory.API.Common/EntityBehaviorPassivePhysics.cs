// Plain stand-in for the game's physics of passive entities (dropped items, thrown things): each physics tick the motion moves the position.
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common
{
    public class EntityBehaviorPassivePhysics : EntityBehavior
    {
        public EntityBehaviorPassivePhysics(Entity entity) : base(entity) { }
        public Entity Entity => entity;
        public override string PropertyName() => "passivephysics";
        public override void OnGameTick(float deltaTime) => OnPhysicsTick(deltaTime);
        public void OnPhysicsTick(float dt) => MotionAndCollision(entity.Pos, dt);
        public void MotionAndCollision(EntityPos pos, float dt) { pos.X += pos.Motion.X * dt * 60; pos.Y += pos.Motion.Y * dt * 60; pos.Z += pos.Motion.Z * dt * 60; }
    }
}
