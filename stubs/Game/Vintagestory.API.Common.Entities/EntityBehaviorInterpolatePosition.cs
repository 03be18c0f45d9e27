// Plain stand-in for the game's client-side position interpolation between server updates.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common.Entities
{
    public class EntityBehaviorInterpolatePosition : EntityBehavior
    {
        public float currentYaw, targetYaw;
    public int queueCount;
        public float targetSpeed;
        public PositionSnapshot pN = new PositionSnapshot();
        public float dtAccum;
        public int wait;
        public PositionSnapshot pL = new PositionSnapshot();
        public readonly Queue<PositionSnapshot> positionQueue = new Queue<PositionSnapshot>();
        /// <summary>
        /// This does nothing here, unlike the game, which moves the entity toward the queued
        /// positions each frame.
        /// </summary>
        public virtual void OnRenderFrame(float dt, EnumRenderStage stage) { }
    public EntityBehaviorInterpolatePosition(Entity entity) : base(entity) { }
        public override string PropertyName() => "interpolateposition";
    }
}
