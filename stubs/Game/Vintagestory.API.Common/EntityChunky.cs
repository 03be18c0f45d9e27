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
        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (blocks?.CurrentPos != null) blocks.CurrentPos.SetFrom(Pos);
        }
    }
}
