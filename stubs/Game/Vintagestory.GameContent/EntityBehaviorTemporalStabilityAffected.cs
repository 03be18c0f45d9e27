// Plain stand-in for the game's temporal stability behaviour: the entity's own stability (0..1) moves
// by its change velocity each tick.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorTemporalStabilityAffected : EntityBehavior
    {
        public double OwnStability = 1;
        public double TempStabChangeVelocity;
        public EntityBehaviorTemporalStabilityAffected(Entity entity) : base(entity) { }
        public override string PropertyName() => "temporalstability";
        public override void OnGameTick(float deltaTime)
        {
            OwnStability = GameMath.Clamp(OwnStability + TempStabChangeVelocity * deltaTime, 0, 1);
        }
    }
}
