/*
 * Maps a sub-dimension id, or a block position in the mini-dimension layer, to the loaded ship
 * entity that owns it by scanning every loaded entity.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util
{
    /// <summary>Finds the loaded ship entity that owns a sub-dimension or a block position in the mini-dimension layer.</summary>
    public static class BlockPosShipResolver
    {
        public static bool TryGetShipBySubDimId(IWorldAccessor world, int subDimId, out EntityChunkyShip? ship)
        {
            ship = null;
            // Only server and client world accessors expose loaded entities; any other accessor
            // yields an empty sequence and the lookup fails.
            IEnumerable<Entity> loaded = world switch
            {
                IServerWorldAccessor s => s.LoadedEntities.Values,
                IClientWorldAccessor c => c.LoadedEntities.Values,
                _ => Enumerable.Empty<Entity>()
            };
            foreach (var e in loaded)
            {
                if (e is not EntityChunkyShip s) continue;
                // The live dimension's id wins. Without one, the synced dim attribute is used, and
                // its -1 default keeps such a ship from matching any non-negative id. The first
                // match is returned.
                int id = s.Dimension?.subDimensionId ?? s.WatchedAttributes.GetInt("dim", -1);
                if (id != subDimId) continue;
                ship = s;
                return true;
            }
            return false;
        }

        /// <summary>Positions outside the mini-dimension layer belong to no ship.</summary>
        public static bool TryGetShipForOffsetPos(IWorldAccessor world, BlockPos pos, out EntityChunkyShip? ship)
        {
            ship = null;
            if (world == null || pos == null || pos.dimension != Dimensions.MiniDimensions) return false;
            return TryGetShipBySubDimId(world, Dimensions.SubDimensionIdForPos(pos.X, pos.Z), out ship);
        }
    }
}
