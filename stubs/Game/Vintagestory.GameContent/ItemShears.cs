// Plain stand-in for the game's shears: breaking a leafy block also breaks the connected ones (multi-block break).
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
    public class ItemShears : Item
    {
        public virtual void breakMultiBlock(BlockPos pos, IPlayer plr) => api.World.BlockAccessor.BreakBlock(pos, plr);
    }
}
