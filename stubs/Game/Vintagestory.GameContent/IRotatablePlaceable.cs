// Plain stand-in for the game's rotatable placed block: the angle its mesh is turned by.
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
    public interface IRotatablePlaceable
    {
        float MeshAngleRad { get; set; }
    }
}
