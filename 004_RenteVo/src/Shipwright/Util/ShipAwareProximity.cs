/*
 * Decides whether a player's eye is within maxDistance of a block's center. Blocks in a
 * mini-dimension have their local coordinates moved into world space first, so blocks on a moving
 * ship are measured where they actually sit.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util
{
    public static class ShipAwareProximity
    {
        public static bool IsWithin(ICoreServerAPI sapi, IPlayer player, BlockPos pos, double maxDistance)
        {
            EntityPlayer entity = player?.Entity;
            // A player with no entity, or no position, counts as out of range rather than
            // throwing.
            if (entity == null || pos == null)
            {
                return false;
            }

            Vec3d blockCenterWorld;
            // Positions with dimension 1 or higher belong to a mini-dimension, whose id is derived
            // from X and Z; an unloaded or unknown mini-dimension also yields false.
            if (pos.dimension >= 1)
            {
                int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
                IMiniDimension mini = sapi?.Server?.GetMiniDimension(subDimId);
                if (mini == null)
                {
                    return false;
                }

                // InternalY is used instead of Y because Y is not the local height inside the
                // mini-dimension.
                blockCenterWorld = MiniDimCoords.OffsetToWorld(pos.X + 0.5, pos.InternalY + 0.5, pos.Z + 0.5, mini);
            }
            else
            {
                blockCenterWorld = new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5);
            }

            EntityPos pp = entity.Pos;
            Vec3d eye = entity.LocalEyePos;
            // The eye is the entity position plus the local eye offset, so reach is measured from
            // the head, not the feet.
            Vec3d playerEye = new Vec3d(
                pp.X + eye.X,
                pp.Y + eye.Y,
                pp.Z + eye.Z);

            double dx = playerEye.X - blockCenterWorld.X;
            double dy = playerEye.Y - blockCenterWorld.Y;
            double dz = playerEye.Z - blockCenterWorld.Z;

            // Squared distances are compared, which avoids a square root; for example, dx=3, dy=4,
            // dz=0 gives 25 <= 5*5, so a maxDistance of 5 is within range.
            return dx * dx + dy * dy + dz * dz <= maxDistance * maxDistance;
        }
    }
}
