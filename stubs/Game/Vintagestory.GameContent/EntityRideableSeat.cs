// Plain stand-in for the game's seat on a rideable entity: the passenger sits at the seat position of its mount.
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
    public class EntityRideableSeat : IMountableSeat
    {
        protected IMountable mountedEntity;
        protected SeatConfig config;
        public EntityRideableSeat(IMountable mountablesupplier, string seatId, SeatConfig config) { mountedEntity = mountablesupplier; SeatId = seatId; this.config = config; }
        public string SeatId { get; set; }
        public virtual SeatConfig Config { get => config; set => config = value; }
        public Entity Passenger { get; protected set; }
    public EntityControls Controls => (Passenger as EntityAgent)?.Controls;
        public IMountable MountSupplier => mountedEntity;
        /// <summary>
        /// The mount's own position; the game's seat offsets it to the seat's place on the mount.
        /// </summary>
        public virtual EntityPos SeatPosition => mountedEntity?.Entity?.Pos;
        public virtual Vec3f LocalEyePos => new Vec3f(0, config?.EyeHeight ?? 1.5f, 0);
        public virtual EnumMountAngleMode AngleMode => config?.AngleMode ?? EnumMountAngleMode.Unaffected;
        public virtual AnimationMetaData SuggestedAnimation => null;
        public virtual void DidMount(EntityAgent entityAgent) { Passenger = entityAgent; }
        public virtual void DidUnmount(EntityAgent entityAgent) { Passenger = null; tryTeleportToFreeLocation(); }
        /// <summary>
        /// Empty; the game's seat moves the dismounted passenger to a free spot.
        /// </summary>
        protected virtual void tryTeleportToFreeLocation() { }
    }
}
