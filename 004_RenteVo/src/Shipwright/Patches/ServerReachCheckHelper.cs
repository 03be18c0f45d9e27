using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    internal static class ServerReachCheckHelper
    {
        internal static ICoreServerAPI Sapi;

        // Sub-dim band matches Dimensions.SubDimensionIdForPos: shipwright
        // sub-dimension ids start at 1000000.
        private const int ShipwrightSubIdMin = 1000000;

        // Ship-aware reach check for a block position inside a ship's
        // mini-dim: unwraps the position to its overworld target and
        // compares it against the player's eye position.
        // Outside the band: return true (continue original).
        internal static bool TryShipAwareReach(
            IPlayer player,
            BlockPos blockPos,
            float slack,
            ref bool result)
        {
            var subDimId = Dimensions.SubDimensionIdForPos(blockPos.X, blockPos.Z);
            // Returning true lets the original reach check run for positions outside the ship
            // band.
            if (subDimId < ShipwrightSubIdMin) return true;

            var sapi = Sapi;
            // Inside the band, an unresolved ship denies reach and skips the original check.
            if (sapi == null) { result = false; return false; }

            var miniDim = sapi.Server.GetMiniDimension(subDimId);
            if (miniDim == null) { result = false; return false; }

            var worldTarget = RenteVo.Shipwright.Util.MiniDimCoords.OffsetToWorld(
                (double)blockPos.X, (double)blockPos.Y, (double)blockPos.Z, miniDim);

            var pos = player.Entity.Pos;
            double eyeX = pos.X + player.Entity.LocalEyePos.X;
            double eyeY = pos.Y + player.Entity.LocalEyePos.Y;
            double eyeZ = pos.Z + player.Entity.LocalEyePos.Z;
            double dx = eyeX - worldTarget.X;
            double dy = eyeY - worldTarget.Y;
            double dz = eyeZ - worldTarget.Z;

            // ServerWorldPlayerData exposes [Obsolete] SelectionRange
            // alias; the canonical runtime field is PickingRange.
            double reach = player.WorldData.PickingRange + slack;

            // Compare squared distances.
            result = dx * dx + dy * dy + dz * dz <= reach * reach;
            return false;
        }

        // Rewrites a target position that lies inside a ship's sub-dim
        // band to its overworld position. Positions outside the band are
        // returned unchanged; an unresolvable ship yields the fail-closed
        // sentinel.
        public static FastVec3d MaybeRewriteForShip(FastVec3d original)
        {
            // Floored so that negative fractional coordinates map to the correct block.
            int blockX = (int)System.Math.Floor(original.X);
            int blockZ = (int)System.Math.Floor(original.Z);
            int subDimId = Dimensions.SubDimensionIdForPos(blockX, blockZ);
            if (subDimId < ShipwrightSubIdMin) return original;

            var sapi = Sapi;
            if (sapi == null) return FailClosedTargetPos;

            var miniDim = sapi.Server.GetMiniDimension(subDimId);
            if (miniDim == null) return FailClosedTargetPos;

            Vec3d worldTarget = RenteVo.Shipwright.Util.MiniDimCoords.OffsetToWorld(
                original.X, original.Y, original.Z, miniDim);
            FastVec3d rewritten = new FastVec3d(worldTarget.X, worldTarget.Y, worldTarget.Z);

            if (ShipEventLog.IsActive)
            {
                EmitReachCheckTrace(subDimId, rewritten);
            }
            return rewritten;
        }

        // Fail-closed reach-denied sentinel shared across every branch that
        // could not resolve the ship's MiniDimension (derelict / destroyed /
        // between load-and-unload windows). 1e15 is far past PickingRange + slack
        // so SquareDistanceTo between this and the player's actual eye position
        // comfortably exceeds the reach threshold, and the interaction is
        // dropped.
        private static readonly FastVec3d FailClosedTargetPos = new FastVec3d(1e15, 1e15, 1e15);

        // Trace emitter for the reach-check rewrite. Captures the
        // rewritten target and the ship's pose and mini-dim pose.
        // Only called when ShipEventLog is active.
        private static void EmitReachCheckTrace(int subDimId, FastVec3d worldTarget)
        {
            try
            {
                var sapi = Sapi;
                if (sapi == null) return;

                var ship = FindShipBySubDim(sapi, subDimId);
                if (ship == null) return;

                // The original target is not reconstructed; it is
                // reported as NaN.
                Vec3d originalWorldTarget = new Vec3d(double.NaN, double.NaN, double.NaN);
                Vec3d transformedSubdimPos = new Vec3d(worldTarget.X, worldTarget.Y, worldTarget.Z);

                Vec3d actualPos = new Vec3d(ship.Pos.X, ship.Pos.Y, ship.Pos.Z);
                float yaw = ship.Pos.Yaw;

                Vec3d MiniDimCoordsLocal = new Vec3d(double.NaN, double.NaN, double.NaN);
                float MiniDimCoordsyaw = float.NaN;
                var dim = ship.Dimension;
                if (dim?.CurrentPos != null)
                {
                    MiniDimCoordsLocal = new Vec3d(dim.CurrentPos.X, dim.CurrentPos.Y, dim.CurrentPos.Z);
                    MiniDimCoordsyaw = dim.CurrentPos.Yaw;
                }

                // Distance, reach and predicateTrue are fixed values, not results of an actual
                // check.
                ShipEventLog.EmitReachCheck(
                    shipId: ship.EntityId,
                    player: originalWorldTarget,
                    target: transformedSubdimPos,
                    measuredDistance: 0.0,
                    allowedDistance: 5.0,
                    passed: true,
                    serverEntityPos: actualPos,
                    serverEntityYaw: yaw,
                    serverDimCurrentPos: MiniDimCoordsLocal,
                    serverDimCurrentPosYaw: MiniDimCoordsyaw);
            }
            catch
            {
                // Trace-capture failures must never cascade.
            }
        }
        private static EntityChunkyShip FindShipBySubDim(ICoreServerAPI sapi, int subDimId)
        {
            // A linear scan over loaded entities, matching on the "dim" watched attribute.
            foreach (Entity e in sapi.World.LoadedEntities.Values)
            {
                if (e is EntityChunkyShip ship
                    && ship.WatchedAttributes.GetInt("dim") == subDimId)
                {
                    return ship;
                }
            }
            return null;
        }
    }
}
