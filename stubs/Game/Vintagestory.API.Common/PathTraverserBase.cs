// Plain stand-in for the game's creature path traverser: walking toward a target (path finding is not simulated; the walk starts at once).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public abstract class PathTraverserBase
    {
        protected EntityAgent entity;
        protected Vec3d target;
        public bool Active;
        protected PathTraverserBase(EntityAgent entity) { this.entity = entity; }
        /// <summary>Starts walking toward target; false when no path is found (then OnStuck is called).</summary>
        public virtual bool WalkTowards(Vec3d target, float movingSpeed, float targetDistance, Action OnGoalReached, Action OnStuck)
        {
            this.target = target;
            Active = true;
            return true;
        }
    }
}
