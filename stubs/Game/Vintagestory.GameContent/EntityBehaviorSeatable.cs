// Plain stand-in for the game's seatable behaviour: the seats an entity offers, registered by id.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using System.Linq;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorSeatable : EntityBehavior, IMountable
    {
        public IMountableSeat[] Seats { get; set; }
        public Entity Entity => entity;
        public EntityBehaviorSeatable(Entity entity) : base(entity) { }
        public override string PropertyName() => "seatable";
        public IMountableSeat RegisterSeat(SeatConfig seatconfig)
        {
            var seat = entity is ISeatInstSupplier sup ? sup.CreateSeat(this, seatconfig.SeatId, seatconfig) : new EntityRideableSeat(this, seatconfig.SeatId, seatconfig);
            Seats = (Seats ?? new IMountableSeat[0]).Where(s => s.SeatId != seatconfig.SeatId).Append(seat).ToArray();
            return seat;
        }
        public void UpdatePassenger() { }
        public void RemoveSeat(string seatId) { Seats = (Seats ?? new IMountableSeat[0]).Where(s => s.SeatId != seatId).ToArray(); }
    }
}
