/*
 * Hooks the server's chunk-column load event once, guarded by the static API reference. On each
 * load it scans the column's block entities for micro blocks whose voxel list is null or empty,
 * sets each such position to block id 0 and logs it.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Idol
{
    /// <summary>
    /// Removes broken invisible chiseled blocks (a chiseled block entity left with no voxels) as
    /// chunks load, when the config's PhantomChiseledBlockSweepEnabled is on.
    /// </summary>
    public static class ChiseledBlockPhantomSweep
    {
        private static ICoreServerAPI _sapi;

        public static void Install(ICoreServerAPI sapi)
        {
            // A second Install is ignored, and nothing is hooked unless the config flag is exactly
            // true, so a null config counts as off.
            if (_sapi != null || RenteVoModSystem.Config?.PhantomChiseledBlockSweepEnabled != true) return;
            _sapi = sapi;
            sapi.Event.ChunkColumnLoaded += OnChunkColumnLoaded;
        }

        public static void Uninstall()
        {
            if (_sapi == null) return;
            _sapi.Event.ChunkColumnLoaded -= OnChunkColumnLoaded;
            _sapi = null;
        }

        private static void OnChunkColumnLoaded(Vec2i chunkCoord, IWorldChunk[] chunks)
        {
            // Positions are gathered first and blocks set afterwards, so the chunk's block-entity
            // collection is not changed while it is being enumerated.
            var phantoms = new List<BlockPos>();
            foreach (IWorldChunk chunk in chunks)
            {
                if (chunk?.BlockEntities == null) continue;
                foreach (var be in chunk.BlockEntities.Values)
                    if (be is BlockEntityMicroBlock micro && (micro.VoxelCuboids == null || micro.VoxelCuboids.Count == 0))
                        phantoms.Add(micro.Pos.Copy());
            }
            foreach (BlockPos pos in phantoms)
            {
                _sapi.World.BlockAccessor.SetBlock(0, pos);
                _sapi.Logger.Notification("[RenteVo] Removed a phantom chiseled block (no voxels) at {0}.", pos);
            }
        }
    }
}
