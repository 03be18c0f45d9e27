using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Walks a world-space ray through a ship's blocks in ship-local space (the pose is a rigid
    /// move, so distances along the ray stay the same) and returns the first solid block as a
    /// selection in the mini-dimension's block space.
    /// </summary>
    public static class ShipLocalRayWalker
    {
        private const double Step = 0.02;

        public static bool WalkShipLocal(Ray ray, EntityChunkyShip ship, BlockFilter bfilter,
            out BlockSelection hit, out double distanceSq, Vec3d originOffset = null)
        {
            hit = null;
            distanceSq = double.MaxValue;
            var dim = ship?.Dimension;
            if (dim?.CurrentPos == null || ray?.origin == null || ray.dir == null) return false;

            // The ship is drawn shifted by originOffset; shifting the ray the other way is the same walk.
            var off = originOffset ?? Vec3d.Zero;
            var origin = new Vec3d(ray.origin.X - off.X, ray.origin.Y - off.Y, ray.origin.Z - off.Z);
            Vec3d from = MiniDimCoords.WorldToLocal(origin, dim);
            Vec3d to = MiniDimCoords.WorldToLocal(new Vec3d(origin.X + ray.dir.X, origin.Y + ray.dir.Y, origin.Z + ray.dir.Z), dim);
            double len = from.DistanceTo(to);
            if (len <= 0) return false;

            BlockPos last = null;
            for (double t = 0; t <= len; t += Step)
            {
                var p = new Vec3d(from.X + (to.X - from.X) * t / len, from.Y + (to.Y - from.Y) * t / len, from.Z + (to.Z - from.Z) * t / len);
                BlockPos pos = MiniDimCoords.LocalToBlockPos(p, dim);
                if (pos.Equals(last)) continue;
                Block block = dim.GetBlockOrNull(pos.X, pos.InternalY, pos.Z, BlockLayersAccess.MostSolid);
                if (block == null || block.Id == 0 || (bfilter != null && !bfilter(pos, block)))
                {
                    last = pos;
                    continue;
                }

                // The face is the side the walk came in through; a ray starting inside the block hits its top.
                BlockFacing face = BlockFacing.UP;
                if (last != null)
                    foreach (var f in BlockFacing.ALLFACES)
                        if (f.Normali.X == last.X - pos.X && f.Normali.Y == last.Y - pos.Y && f.Normali.Z == last.Z - pos.Z) face = f;

                double lx = p.X - dim.CurrentPos.X, ly = p.Y - dim.CurrentPos.Y, lz = p.Z - dim.CurrentPos.Z;
                hit = new BlockSelection
                {
                    Position = pos,
                    Face = face,
                    HitPosition = new Vec3d(lx - Math.Floor(lx), ly - Math.Floor(ly), lz - Math.Floor(lz)),
                    Block = block,
                };
                distanceSq = t * t;
                return true;
            }
            return false;
        }
    }
}
