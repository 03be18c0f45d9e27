// Plain stand-in for the game's entity properties of one side: the behaviours that side runs.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common.Entities
{
    public class EntitySidedProperties
    {
        public List<EntityBehavior> Behaviors = new List<EntityBehavior>();
    }
}
