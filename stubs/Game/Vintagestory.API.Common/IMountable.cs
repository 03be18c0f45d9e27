// Plain stand-in for the game's thing with seats.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public interface IMountable
    {
        IMountableSeat[] Seats { get; }
        Entity Entity { get; }
    }
}
