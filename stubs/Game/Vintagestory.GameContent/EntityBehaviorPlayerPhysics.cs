// Plain stand-in for the game's player physics: the controlled physics of the player entity, stepped by SimPhysics.
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorPlayerPhysics : EntityBehaviorControlledPhysics
    {
        public EntityBehaviorPlayerPhysics(Entity entity) : base(entity) { }
        public override string PropertyName() => "playerphysics";
        public override void OnGameTick(float deltaTime) => SimPhysics(deltaTime, entity.Pos);
        public void SimPhysics(float dt, EntityPos pos) { MotionAndCollision(pos, dt); ApplyTests(pos, dt); }
    }
}
