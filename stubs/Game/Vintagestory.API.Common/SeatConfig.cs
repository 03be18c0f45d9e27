// Plain stand-in for the game's seat description: where a rider sits on a mountable and how.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public class SeatConfig
    {
        public string SeatId;
        public string APName;
        public string SelectionBox;
        public bool Controllable;
        public Vec3f RiderOffset;
        public Vec3f MountRotation;
        public float EyeHeight = 1.5f;
        public string Animation;
        public float? BodyYawLimit;
        public EnumMountAngleMode AngleMode;
        public JsonObject Attributes;
    }
}
