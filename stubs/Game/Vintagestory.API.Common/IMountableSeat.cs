// Plain stand-in for the game's seat of a mountable.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public interface IMountableSeat
    {
        string SeatId { get; set; }
        SeatConfig Config { get; set; }
        Entity Passenger { get; }
    EntityControls Controls { get; }
        IMountable MountSupplier { get; }
        EntityPos SeatPosition { get; }
        Vec3f LocalEyePos { get; }
        EnumMountAngleMode AngleMode { get; }
        AnimationMetaData SuggestedAnimation { get; }
        void DidMount(EntityAgent entityAgent);
        void DidUnmount(EntityAgent entityAgent);
    }
}
