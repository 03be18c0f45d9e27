// Plain stand-in for the game's bed block entity: the sleeper lies at its seat position; resting sets the player's spawn.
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
    public class BlockEntityBed : BlockEntity, IMountableSeat, IMountable
    {
        readonly EntityPos seatPos = new EntityPos();
        public EntityAgent MountedBy;
        public string SeatId { get; set; } = "bed-0";
        public SeatConfig Config { get; set; }
        public Entity Passenger => MountedBy;
        public EntityControls Controls => MountedBy?.Controls;
        public IMountable MountSupplier => this;
        public IMountableSeat[] Seats => new IMountableSeat[] { this };
        public Entity Entity => null;
        public virtual EntityPos SeatPosition => seatPos.SetPos(Pos.X + 0.5, Pos.Y + 0.5625, Pos.Z + 0.5);
        public Vec3f LocalEyePos => new Vec3f(0, 0.3f, 0);
        public EnumMountAngleMode AngleMode => EnumMountAngleMode.FixateYaw;
        public AnimationMetaData SuggestedAnimation => null;
        public virtual void DidMount(EntityAgent entityAgent) { MountedBy = entityAgent; }
        public virtual void DidUnmount(EntityAgent entityAgent) { MountedBy = null; }
        /// <summary>After a rest the bed becomes the sleeper's spawn point (the stand-in keeps no spawn).</summary>
        public virtual void RestPlayer() { }
    }
}
