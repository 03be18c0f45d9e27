// Plain stand-in for the game's entity that builds its own seat instances.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public interface ISeatInstSupplier
    {
        IMountableSeat CreateSeat(IMountable mountable, string seatId, SeatConfig config = null);
    }
}
