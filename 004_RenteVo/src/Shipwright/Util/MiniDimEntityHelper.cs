/*
 * Spawns an item entity where a block or point inside a ship sub-dimension actually appears in the
 * world. Both overloads derive the sub-dimension id from X and Z. Ids below 1000000 spawn at the
 * given coordinates as they are. Otherwise the owning ship is looked up, and OffsetToWorld
 * converts the position at its current pose. If no ship or dimension is found, the item spawns at
 * the raw offset coordinates.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    public static class MiniDimEntityHelper
    {

        public static Entity SpawnAtRendered(
            IWorldAccessor world, ItemStack stack, BlockPos pos,
            Vec3d? offsetXYZ = null, Vec3d? velocity = null)
        {
            // A null world or pos returns null and spawns nothing.
            if (world == null || pos == null) return null;

            var off = offsetXYZ ?? new Vec3d(0, 0, 0);

            int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            if (subDimId < 1000000)
            {
                var atCientService = new Vec3d(pos.X + off.X, pos.Y + off.Y, pos.Z + off.Z);
                return world.SpawnItemEntity(stack, atCientService, velocity);
            }

            // Both ship-related branches use InternalY, while the ordinary branch above uses Y.
            if (!BlockPosShipResolver.TryGetShipForOffsetPos(world, pos, out var ce)
                || ce?.Dimension == null)
            {
                
                var fallback = new Vec3d(pos.X + off.X, pos.InternalY + off.Y, pos.Z + off.Z);
                return world.SpawnItemEntity(stack, fallback, velocity);
            }

            var worldPos = MiniDimCoords.OffsetToWorld(pos.X + off.X, pos.InternalY + off.Y, pos.Z + off.Z, ce.Dimension);
            
            return world.SpawnItemEntity(stack, worldPos, velocity);
        }

        public static Entity SpawnAtRendered(
            IWorldAccessor world, ItemStack stack,
            Vec3d offsetSpacePos, Vec3d? velocity = null)
        {
            if (world == null) return null;

            int subDimId = Dimensions.SubDimensionIdForPos(
                (int)offsetSpacePos.X, (int)offsetSpacePos.Z);
            if (subDimId < 1000000)
            {
                return world.SpawnItemEntity(stack, offsetSpacePos, velocity);
            }

            if (!BlockPosShipResolver.TryGetShipBySubDimId(world, subDimId, out var ce) || ce?.Dimension == null)
            {
                return world.SpawnItemEntity(stack, offsetSpacePos, velocity);
            }

            var worldPos = MiniDimCoords.OffsetToWorld(
                offsetSpacePos.X, offsetSpacePos.Y, offsetSpacePos.Z,
                ce.Dimension);
            return world.SpawnItemEntity(stack, worldPos, velocity);
        }
    }
}
