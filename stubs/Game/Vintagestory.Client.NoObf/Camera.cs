// Plain stand-in for the game's client camera: its mode (first or third person).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.Client.NoObf
{
    public class Camera
    {
        public Vec3d CamSourcePosition = new Vec3d();
        public virtual void Update(float deltaTime) { }
        internal EnumCameraMode CameraMode;
    }
}
