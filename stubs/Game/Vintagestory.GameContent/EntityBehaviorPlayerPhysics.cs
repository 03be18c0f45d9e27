// Plain stand-in for the game's player physics: gravity, then the controlled physics' motion and tests.
using Vintagestory.API.Common.Entities;
namespace Vintagestory.GameContent
{
    public class EntityBehaviorPlayerPhysics : EntityBehaviorControlledPhysics
    {
        private readonly PModuleGravity gravity = new PModuleGravity();
        public EntityBehaviorPlayerPhysics(Entity entity) : base(entity) { }
        public override string PropertyName() => "playerphysics";
        public override void OnGameTick(float deltaTime) => SimPhysics(deltaTime, entity.Pos);
        public virtual void SimPhysics(float dt, EntityPos pos)
        {
            // Only gravity runs here; the game's player physics also runs ground, water and other
            // movement modules.
            gravity.DoApply(dt, entity, pos, (entity as Vintagestory.API.Common.EntityAgent)?.Controls);
            MotionAndCollision(pos, dt);
            ApplyTests(pos, dt);
        }
    }
}
