/*
 * Formats block coordinates relative to the world's default spawn on X and Z, leaving Y absolute.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RenteVo.Util
{
    public static class PlayerCoords
    {
        /// <summary>
        /// Spawn coordinates are truncated by the int cast: with a spawn X of 512.7 and absX 520,
        /// the shown X is 8.
        /// </summary>
        public static string Format(IWorldAccessor world, int absX, int absY, int absZ)
        {
            EntityPos spawn = world.DefaultSpawnPosition;
            int relX = absX - (int)spawn.X;
            int relZ = absZ - (int)spawn.Z;
            return $"({relX}, {absY}, {relZ})";
        }

        public static string Format(IWorldAccessor world, BlockPos pos)
        {
            return Format(world, pos.X, pos.Y, pos.Z);
        }

        public static (int X, int Z) SpawnOffset(IWorldAccessor world)
        {
            EntityPos spawn = world.DefaultSpawnPosition;
            return ((int)spawn.X, (int)spawn.Z);
        }
    }
}
