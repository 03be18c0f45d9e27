// Plain stand-in for the game's how a mounted rider's view turns with the mount.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public enum EnumMountAngleMode { Unaffected, PushYaw, Push, FixateYaw, Fixate }
}
