// Plain stand-in for the game's entity that carries a mini-dimension of blocks and moves it with itself.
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
    public class EntityChunky : Entity
    {
        protected IMiniDimension blocks;
    protected int subDimensionIndex;
    /// <summary>Binds this entity to the mini-dimension whose blocks it carries.</summary>
    public void AssociateWithDimension(IMiniDimension dim)
    {
        blocks = dim;
        if (dim.CurrentPos != null) Pos.SetFrom(dim.CurrentPos);
        subDimensionIndex = dim.subDimensionId;
        WatchedAttributes.SetInt("dim", dim.subDimensionId);
        dim.CurrentPos = Pos;
    }
        public override void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null) => base.Die(reason, damageSourceForDeath);
    }
}
