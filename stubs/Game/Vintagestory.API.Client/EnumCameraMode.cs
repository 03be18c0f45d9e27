// Plain stand-in for the game's camera modes of the client.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Client
{
    public enum EnumCameraMode { FirstPerson, ThirdPerson, Overhead }
}
