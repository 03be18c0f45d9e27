// The host's mirror of chunky entities (the ships of 004): each one the server holds is spawned on the
// client with its own view of the same mini-dimension, follows the server's position and watched
// attributes (its behaviours hear of each position, as of a position packet), and leaves the client when
// the server's goes. `look` at a spot where a ship's block is
// selects that block (its position in the ship's sub-dimension) through the client's selection ray.
// `steer left|right|forward|none` holds the movement keys a seated player steers or rows with.
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace ModsHost
{
    public partial class HostSession
    {
        class RaySupplier : IWorldIntersectionSupplier { public IBlockAccessor blockAccessor { get; set; } }

        /// <summary>The ship block the client's selection ray from the eyes meets at the spot, if any.</summary>
        BlockSelection LookAtShip(BlockPos spot)
        {
            var eye = ClientPlayer.Entity.CameraPos;
            var to = spot.ToVec3d_Center().Sub(eye);
            var ray = new Ray { origin = eye, dir = to.Clone().Mul((to.Length() + 0.5) / Math.Max(to.Length(), 1e-6)) };
            BlockSelection sel = null; EntitySelection esel = null;
            new GameMain(Capi.client).RayTraceForSelection(new RaySupplier { blockAccessor = Capi.client.BlockAccessor }, ray, ref sel, ref esel);
            return sel?.Position.dimension == 1 ? sel : null;
        }

        void Steer(string key)
        {
            foreach (var c in new[] { ServerPlayer.Entity.Controls, ClientPlayer.Entity.Controls })
                (c.Left, c.Right, c.Forward) = (key == "left", key == "right", key == "forward");
            var seat = ServerPlayer.Entity.MountedOn;
            Out(seat == null ? $"Holding {key} (not seated)" : $"Holding {key} on seat {seat.SeatId}");
        }

        void SyncChunkyEntities()
        {
            var cw = Capi.client;
            foreach (var se in Sapi.server.Entities.Values.OfType<EntityChunky>().ToList())
            {
                if (cw.Entities.TryGetValue(se.EntityId, out var ce))
                {
                    ce.Pos.SetFrom(se.Pos);
                    ce.WatchedAttributes.CopyFrom(se.WatchedAttributes);
                    ce.OnReceivedServerPos(false);
                    continue;
                }
                var mirror = (EntityChunky)Activator.CreateInstance(se.GetType());
                mirror.EntityId = se.EntityId;
                mirror.Properties.Code = se.Properties.Code;
                mirror.WatchedAttributes.CopyFrom(se.WatchedAttributes);
                mirror.Pos.SetFrom(se.Pos);
                var dim = cw.BlockAccessor.CreateMiniDimension(se.Pos.XYZ);
                dim.SetSubDimensionId(se.WatchedAttributes.GetInt("dim"));
                mirror.AssociateWithDimension(dim);
                Safe(() => cw.SpawnEntity(mirror), "client spawn of " + se.Properties.Code);
            }
            foreach (var gone in cw.Entities.Values.OfType<EntityChunky>().Where(e => !Sapi.server.Entities.ContainsKey(e.EntityId)).ToList())
                cw.DespawnEntity(gone, new EntityDespawnData { Reason = EnumDespawnReason.Removed });
        }
    }
}
