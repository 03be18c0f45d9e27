/*
 * Converts positions between the world and a ship's mini-dimension, whose blocks sit in a local
 * grid turned about the ship centre (the pose position plus the dimension's center of mass). The
 * forward path takes local array or raw offset coordinates and makes them relative to that centre.
 * It then applies yaw (X/Z), pitch (X/Y) and roll (Y/Z) in that order and shifts back.
 * WorldToLocalUsing runs the inverse, and LocalToBlockPos turns its result into a block position
 * inside the sub-dimension. The AABB helpers push cell or slab corners through the forward path.
 * Every method that reads CenterOfMass casts dim to BlockAccessorMovable, so dim must be one.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace RenteVo.Shipwright.Util
{
    public static class MiniDimCoords
    {
        /// <summary>
        /// The result is in ship axes but still offset by the pose position, so subtracting
        /// poseX/Y/Z gives the ship-local offset; LocalToBlockPos and ComputeShipLocalDeltas both
        /// do that. A null CenterOfMass makes the pose origin itself the rotation centre.
        /// </summary>
        public static Vec3d WorldToLocalUsing(
            Vec3d worldPos, IMiniDimension dim,
            double poseX, double poseY, double poseZ,
            float poseYaw, float posePitch, float poseRoll)
        {
            var com = ((BlockAccessorMovable)dim).CenterOfMass ?? new Vec3d(0, 0, 0);
            double shipCenterX = poseX + com.X;
            double shipCenterY = poseY + com.Y;
            double shipCenterZ = poseZ + com.Z;

            double gameDx = worldPos.X - shipCenterX;
            double gameDy = worldPos.Y - shipCenterY;
            double gameDz = worldPos.Z - shipCenterZ;

            // The inverse is built by negating each angle and applying them in roll, pitch, yaw
            // order, the reverse of the forward transform, so it undoes LocalArrayToWorldUsing.
            float invYaw = -poseYaw, invPitch = -posePitch, invRoll = -poseRoll;
            // Roll mixes Y and Z only.
            double ry = GameMath.Cos(invRoll) * gameDy - GameMath.Sin(invRoll) * gameDz;
            double rr = GameMath.Sin(invRoll) * gameDy + GameMath.Cos(invRoll) * gameDz;

            // The pitch step mixes X with the roll-rotated Y, so its Y result is final.
            double rpx = GameMath.Cos(invPitch) * gameDx - GameMath.Sin(invPitch) * ry;
            double rpy = GameMath.Sin(invPitch) * gameDx + GameMath.Cos(invPitch) * ry;

            // Yaw mixes X and Z only, leaving Y as set by pitch.
            double tx = GameMath.Cos(invYaw) * rpx + GameMath.Sin(invYaw) * rr;
            double ty = -GameMath.Sin(invYaw) * rpx + GameMath.Cos(invYaw) * rr;

            // The yaw step's second output ty is the Z component, while Y comes from the pitch
            // step; adding the centre back leaves the result offset by the pose position.
            return new Vec3d(tx + shipCenterX, rpy + shipCenterY, ty + shipCenterZ);
        }

        /// <summary>
        /// Inverse of LocalArrayToWorld at the current pose: a world point built from local (5, 1,
        /// 3) comes back as (5, 1, 3) plus the pose position.
        /// </summary>
        public static Vec3d WorldToLocal(Vec3d worldPos, IMiniDimension dim)
        {
            var pos = dim.CurrentPos;
            return WorldToLocalUsing(worldPos, dim,
                pos.X, pos.Y, pos.Z, pos.Yaw, pos.Pitch, pos.Roll);
        }

        /// <summary>
        /// localPos must carry the pose position, as WorldToLocal returns it. Floor rather than a
        /// cast picks the containing cell for negative offsets: -0.2 gives -1, where (int) would
        /// give 0. The position starts in dimension 0, is passed to AdjustPosForSubDimension and is
        /// then tagged as dimension 1.
        /// </summary>
        public static BlockPos LocalToBlockPos(Vec3d localPos, IMiniDimension dim)
        {
            var pos = dim.CurrentPos;
            int blockX = (int)Math.Floor(localPos.X - pos.X);
            int blockY = (int)Math.Floor(localPos.Y - pos.Y);
            int blockZ = (int)Math.Floor(localPos.Z - pos.Z);

            var bp = new BlockPos(blockX, blockY, blockZ, 0);
            dim.AdjustPosForSubDimension(bp);
            bp.SetDimension(1);
            return bp;
        }

        /// <summary>
        /// Finds the ship cell under a world point at the dimension's current pose.
        /// </summary>
        public static BlockPos WorldToBlockPos(Vec3d worldPos, IMiniDimension dim)
        {
            return LocalToBlockPos(WorldToLocal(worldPos, dim), dim);
        }

        public static Vec3d LocalArrayToWorld(int arrayX, int arrayY, int arrayZ, IMiniDimension dim)
        {
            return LocalArrayToWorld((double)arrayX, (double)arrayY, (double)arrayZ, dim);
        }


        /// <summary>
        /// Forward transform with an explicit pose instead of dim.CurrentPos; the center of mass
        /// still comes from dim. The pose position cancels out of dx, dy and dz, which each equal
        /// local minus center of mass, so it only moves the final result. Example with pose (100,
        /// 50, 200) and com (2, 0, 0): with all angles zero, local (5, 1, 3) maps to (105, 51,
        /// 203). With yaw π/2, dx = dz = 3 gives ry = 3 and rr = -3, so the point lands near (105,
        /// 51, 197).
        /// </summary>
        public static Vec3d LocalArrayToWorldUsing(
            double localArrayX, double localArrayY, double localArrayZ,
            IMiniDimension dim,
            double poseX, double poseY, double poseZ,
            float poseYaw, float posePitch, float poseRoll)
        {
            var com = ((BlockAccessorMovable)dim).CenterOfMass ?? new Vec3d(0, 0, 0);

            double gameX = localArrayX + poseX;
            double gameY = localArrayY + poseY;
            double gameZ = localArrayZ + poseZ;

            double shipCenterX = poseX + com.X;
            double shipCenterY = poseY + com.Y;
            double shipCenterZ = poseZ + com.Z;
            double dx = gameX - shipCenterX;
            double dy = gameY - shipCenterY;
            double dz = gameZ - shipCenterZ;

            // The order yaw, pitch, roll must stay the mirror of WorldToLocalUsing's roll, pitch,
            // yaw, or the two stop being inverses.
            double ry = GameMath.Cos(poseYaw) * dx + GameMath.Sin(poseYaw) * dz;
            double rp = dy;
            double rr = -GameMath.Sin(poseYaw) * dx + GameMath.Cos(poseYaw) * dz;

            double axisX = GameMath.Cos(posePitch) * ry - GameMath.Sin(posePitch) * rp;
            double axisY = GameMath.Sin(posePitch) * ry + GameMath.Cos(posePitch) * rp;
            double axisZ = rr;

            double tx = GameMath.Cos(poseRoll) * axisY - GameMath.Sin(poseRoll) * axisZ;
            double ty = GameMath.Sin(poseRoll) * axisY + GameMath.Cos(poseRoll) * axisZ;

            return new Vec3d(axisX + shipCenterX, tx + shipCenterY, ty + shipCenterZ);
        }

        /// <summary>
        /// Same arithmetic as LocalArrayToWorldUsing fed with dim.CurrentPos. A change to one
        /// transform needs the same change here and in OffsetToWorldCore.
        /// </summary>
        public static Vec3d LocalArrayToWorld(double localArrayX, double localArrayY, double localArrayZ, IMiniDimension dim)
        {
            var pos = dim.CurrentPos;
            var com = ((BlockAccessorMovable)dim).CenterOfMass ?? new Vec3d(0, 0, 0);

            double gameX = localArrayX + pos.X;
            double gameY = localArrayY + pos.Y;
            double gameZ = localArrayZ + pos.Z;

            double shipCenterX = pos.X + com.X;
            double shipCenterY = pos.Y + com.Y;
            double shipCenterZ = pos.Z + com.Z;

            double dx = gameX - shipCenterX;
            double dy = gameY - shipCenterY;
            double dz = gameZ - shipCenterZ;

            double ry = GameMath.Cos(pos.Yaw) * dx + GameMath.Sin(pos.Yaw) * dz;
            double rp = dy;
            double rr = -GameMath.Sin(pos.Yaw) * dx + GameMath.Cos(pos.Yaw) * dz;

            double rpx = GameMath.Cos(pos.Pitch) * ry - GameMath.Sin(pos.Pitch) * rp;
            double rpy = GameMath.Sin(pos.Pitch) * ry + GameMath.Cos(pos.Pitch) * rp;
            double rpz = rr;

            double tx = GameMath.Cos(pos.Roll) * rpy - GameMath.Sin(pos.Roll) * rpz;
            double ty = GameMath.Sin(pos.Roll) * rpy + GameMath.Cos(pos.Roll) * rpz;

            return new Vec3d(rpx + shipCenterX, tx + shipCenterY, ty + shipCenterZ);
        }

        /// <summary>
        /// Takes raw sub-dimension offset coordinates, such as a block position inside the ship,
        /// and gives world coordinates at the current pose.
        /// </summary>
        public static Vec3d OffsetToWorld(double offsetX, double offsetY, double offsetZ, IMiniDimension dim)
        {
            var pos = dim.CurrentPos;
            var com = ((BlockAccessorMovable)dim).CenterOfMass ?? new Vec3d(0, 0, 0);

            return OffsetToWorldCore(
                offsetX, offsetY, offsetZ,
                dim.subDimensionId,
                pos.X, pos.Y, pos.Z,
                pos.Yaw, pos.Pitch, pos.Roll,
                com.X, com.Y, com.Z);
        }


        /// <summary>
        /// Same conversion against a caller-supplied EntityPos rather than CurrentPos; the center
        /// of mass is still read from dim.
        /// </summary>
        public static Vec3d OffsetToWorld(double offsetX, double offsetY, double offsetZ, IMiniDimension dim, EntityPos shipPos)
        {
            var com = ((BlockAccessorMovable)dim).CenterOfMass ?? new Vec3d(0, 0, 0);
            return OffsetToWorldCore(
                offsetX, offsetY, offsetZ,
                dim.subDimensionId,
                shipPos.X, shipPos.Y, shipPos.Z,
                shipPos.Yaw, shipPos.Pitch, shipPos.Roll,
                com.X, com.Y, com.Z);
        }

        
        /// <summary>
        /// Works from plain numbers, so nothing is read from a dimension object here. subId is
        /// split into gridIdX and gridIdZ, and the grid base is removed from the offset. Example:
        /// subId 4097 gives gridIdX 1 and gridIdZ 1, so offsetX 24600 becomes 24600 - (8192 +
        /// 16384) = 24, and offsetY 40970 becomes 40970 - 32768 - 8192 = 10. From there the math
        /// matches LocalArrayToWorldUsing.
        /// </summary>
        internal static Vec3d OffsetToWorldCore(
            double offsetX, double offsetY, double offsetZ,
            int subId,
            double currentPosX, double currentPosY, double currentPosZ,
            float yaw, float pitch, float roll,
            double comX, double comY, double comZ)
        {
            int gridIdX = subId % 4096;
            int gridIdZ = subId / 4096;

            double localArrayX = offsetX - (8192 + gridIdX * 16384);
            double localArrayY = offsetY - 32768d - 8192d;
            double localArrayZ = offsetZ - (8192 + gridIdZ * 16384);

            double gameX = localArrayX + currentPosX;
            double gameY = localArrayY + currentPosY;
            double gameZ = localArrayZ + currentPosZ;

            double shipCenterX = currentPosX + comX;
            double shipCenterY = currentPosY + comY;
            double shipCenterZ = currentPosZ + comZ;

            double dx = gameX - shipCenterX;
            double dy = gameY - shipCenterY;
            double dz = gameZ - shipCenterZ;

            double ry = GameMath.Cos(yaw) * dx + GameMath.Sin(yaw) * dz;
            double rp = dy;
            double rr = -GameMath.Sin(yaw) * dx + GameMath.Cos(yaw) * dz;

            double rpx = GameMath.Cos(pitch) * ry - GameMath.Sin(pitch) * rp;
            double rpy = GameMath.Sin(pitch) * ry + GameMath.Cos(pitch) * rp;
            double rpz = rr;

            double tx = GameMath.Cos(roll) * rpy - GameMath.Sin(roll) * rpz;
            double ty = GameMath.Sin(roll) * rpy + GameMath.Cos(roll) * rpz;

            return new Vec3d(rpx + shipCenterX, tx + shipCenterY, ty + shipCenterZ);
        }


        /// <summary>
        /// Builds a world-space box around one whole local cell by sending all eight corners
        /// through LocalArrayToWorld and keeping the extremes. A rotated ship gives a box larger
        /// than the cell, about 1.414 wide in X and Z at 45 degrees yaw. The eight points always
        /// replace the MaxValue and MinValue seeds.
        /// </summary>
        public static Cuboidd VoxelWorldAabb(int arrayX, int arrayY, int arrayZ, IMiniDimension dim)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            for (int dx = 0; dx <= 1; dx++)
            {
                for (int dy = 0; dy <= 1; dy++)
                {
                    for (int dz = 0; dz <= 1; dz++)
                    {
                        var p = LocalArrayToWorld(arrayX + dx, arrayY + dy, arrayZ + dz, dim);
                        if (p.X < minX) minX = p.X;
                        if (p.Y < minY) minY = p.Y;
                        if (p.Z < minZ) minZ = p.Z;
                        if (p.X > maxX) maxX = p.X;
                        if (p.Y > maxY) maxY = p.Y;
                        if (p.Z > maxZ) maxZ = p.Z;
                    }
                }
            }

            return new Cuboidd(minX, minY, minZ, maxX, maxY, maxZ);
        }

        /// <summary>
        /// Like VoxelWorldAabb, but for a sub-box of the cell: slab bounds are offsets from the
        /// cell's local corner, so a slab with Y2 = 0.5 spans only the lower half before rotation.
        /// </summary>
        public static Cuboidd LocalSlabWorldAabb(int arrayX, int arrayY, int arrayZ, Cuboidf slab, IMiniDimension dim)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            double[] xs = { slab.X1, slab.X2 };
            double[] ys = { slab.Y1, slab.Y2 };
            double[] zs = { slab.Z1, slab.Z2 };

            for (int ix = 0; ix < 2; ix++)
            {
                for (int iy = 0; iy < 2; iy++)
                {
                    for (int iz = 0; iz < 2; iz++)
                    {
                        var p = LocalArrayToWorld(
                            arrayX + xs[ix], arrayY + ys[iy], arrayZ + zs[iz], dim);
                        if (p.X < minX) minX = p.X;
                        if (p.Y < minY) minY = p.Y;
                        if (p.Z < minZ) minZ = p.Z;
                        if (p.X > maxX) maxX = p.X;
                        if (p.Y > maxY) maxY = p.Y;
                        if (p.Z > maxZ) maxZ = p.Z;
                    }
                }
            }

            return new Cuboidd(minX, minY, minZ, maxX, maxY, maxZ);
        }

        /// <summary>
        /// Slab box at an explicit pose through LocalArrayToWorldUsing, for a pose other than
        /// CurrentPos.
        /// </summary>
        public static Cuboidd LocalSlabWorldAabbUsing(
            int arrayX, int arrayY, int arrayZ, Cuboidf slab,
            IMiniDimension dim,
            double poseX, double poseY, double poseZ,
            float poseYaw, float posePitch, float poseRoll)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            double[] xs = { slab.X1, slab.X2 };
            double[] ys = { slab.Y1, slab.Y2 };
            double[] zs = { slab.Z1, slab.Z2 };

            for (int ix = 0; ix < 2; ix++)
            {
                for (int iy = 0; iy < 2; iy++)
                {
                    for (int iz = 0; iz < 2; iz++)
                    {
                        var p = LocalArrayToWorldUsing(
                            arrayX + xs[ix], arrayY + ys[iy], arrayZ + zs[iz],
                            dim,
                            poseX, poseY, poseZ,
                            poseYaw, posePitch, poseRoll);
                        if (p.X < minX) minX = p.X;
                        if (p.Y < minY) minY = p.Y;
                        if (p.Z < minZ) minZ = p.Z;
                        if (p.X > maxX) maxX = p.X;
                        if (p.Y > maxY) maxY = p.Y;
                        if (p.Z > maxZ) maxZ = p.Z;
                    }
                }
            }

            return new Cuboidd(minX, minY, minZ, maxX, maxY, maxZ);
        }
        /// <summary>
        /// Gives an angle in radians from a hit point within a block. The hit is offset from the
        /// block centre in X and Z and negated, and Atan2(x, z) takes +Z as zero. A hit at (0.5, y,
        /// 0) gives 0, and a hit at (1, y, 0.5) gives -π/2. Y is ignored.
        /// </summary>
        public static float HitPositionToShipLocalAngle(Vec3d hitPosition)
        {
            double frontX = -(hitPosition.X - 0.5);
            double frontZ = -(hitPosition.Z - 0.5);

            return (float)Math.Atan2(frontX, frontZ);
        }


        /// <summary>
        /// Player position minus the exact hit point, both in ship-local axes. The player is
        /// inverse rotated about the ship centre, pose origin plus center of mass.
        /// </summary>
        public static (double playerAbsX, double playerAbsY, double playerAbsZ)
            ComputeShipLocalDeltas(Vec3d playerWorldPos, BlockPos targetOffsetPos, Vec3d hitPosition, IMiniDimension dim)
        {
            // Same grid-base subtraction as OffsetToWorldCore, with InternalY as the Y input.
            int subId = dim.subDimensionId;
            int gridIdX = subId % 4096;
            int gridIdZ = subId / 4096;
            double targetLocalX = targetOffsetPos.X - (8192 + gridIdX * 16384);
            double targetLocalY = targetOffsetPos.InternalY - 32768 - 8192;
            double targetLocalZ = targetOffsetPos.Z - (8192 + gridIdZ * 16384);

            // WorldToLocal keeps the pose position added; subtracting it leaves ship-local axes.
            var pos = dim.CurrentPos;
            var playerLocal = WorldToLocal(playerWorldPos, dim);
            double playerLocalX = playerLocal.X - pos.X;
            double playerLocalY = playerLocal.Y - pos.Y;
            double playerLocalZ = playerLocal.Z - pos.Z;

            // A result of (0, 1.6, -2) puts the player 1.6 above the hit point and 2 toward -Z of
            // it, in ship axes.
            double absX = playerLocalX - (targetLocalX + hitPosition.X);
            double absY = playerLocalY - (targetLocalY + hitPosition.Y);
            double absZ = playerLocalZ - (targetLocalZ + hitPosition.Z);

            return (absX, absY, absZ);
        }
    }
}
