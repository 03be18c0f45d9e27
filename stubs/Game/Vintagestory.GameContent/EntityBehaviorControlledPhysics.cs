// Plain stand-in for the game's physics of self-moving entities (players, creatures): each tick the motion moves the position, then the ground and liquid tests run.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorControlledPhysics : EntityBehavior
    {
        public EntityBehaviorControlledPhysics(Entity entity) : base(entity) { }
        public Entity Entity => entity;
        public override string PropertyName() => "controlledphysics";
        public override void OnGameTick(float deltaTime)
        {
            MotionAndCollision(entity.Pos, deltaTime);
            ApplyTests(entity.Pos, deltaTime);
        }
        public virtual void MotionAndCollision(EntityPos pos, float dt) { pos.X += pos.Motion.X * dt * 60; pos.Y += pos.Motion.Y * dt * 60; pos.Z += pos.Motion.Z * dt * 60; }
        public virtual void ApplyTests(EntityPos pos, float dt) { }
    }
}
