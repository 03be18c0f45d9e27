// Plain stand-in for the game's server-side record of a connected client: the entities it tracks are
// those within TrackingRange of its player, updated each server step.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.Common;

namespace Vintagestory.Server
{
    public class ConnectedClient
    {
        public const double TrackingRange = 128;
        public int Id;
        public ServerPlayer Player;
        public HashSet<long> TrackedEntities = new HashSet<long>();

        /// <summary>Starts tracking the entities that came within range and stops tracking those gone or out of range.</summary>
        public void UpdateTracking(ICollection<Entity> entities)
        {
            var own = Player?.Entity;
            if (own == null) return;
            bool InRange(Entity e) => e != own && Math.Abs(e.Pos.X - own.Pos.X) <= TrackingRange && Math.Abs(e.Pos.Z - own.Pos.Z) <= TrackingRange;
            var near = new HashSet<long>();
            foreach (var e in entities) if (InRange(e)) near.Add(e.EntityId);
            TrackedEntities.IntersectWith(near);
            TrackedEntities.UnionWith(near);
        }
    }
}
