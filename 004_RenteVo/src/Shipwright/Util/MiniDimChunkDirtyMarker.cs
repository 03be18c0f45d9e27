using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Flags the server chunks that hold ship sub-dimensions as needing a save, and returns how
    /// many flags it set.
    /// </summary>
    public static class MiniDimChunkDirtyMarker
    {
        /// <summary>
        /// The scan covers a 3 by 3 block of chunk columns around each dimension's base, so the two
        /// constants give up to 18 chunks per dimension.
        /// </summary>
        const int XZ_RADIUS = 1;
        const int Y_RANGE = 2;

        /// <summary>
        /// Reflected handle to the private chunks field of BlockAccessorMovable; when it stays null
        /// the per-ship pass marks nothing.
        /// </summary>
        static readonly FieldInfo WrapperChunksField;

        static MiniDimChunkDirtyMarker()
        {
            try
            {
                WrapperChunksField = typeof(BlockAccessorMovable).GetField("chunks", BindingFlags.Instance | BindingFlags.NonPublic);
            }
            catch
            {
                WrapperChunksField = null;
            }
        }

        public static int MarkAllShipChunksDirty(ICoreServerAPI sapi)
        {
            // On any world that is not a ServerMain, nothing is marked and 0 is returned.
            if (sapi.World is not ServerMain server) return 0;

            int shipChunks = 0;

            // Taken as a list so both passes below walk the same set of ships.
            List<EntityChunkyShip> ships =
                System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.OfType<EntityChunkyShip>(
                        sapi.World.LoadedEntities.Values));

            foreach (EntityChunkyShip ship in ships)
            {
                shipChunks += TryMarkViaWrapperChunks(ship);
            }

            // The set merges dimension ids from live ships and from the position index, so each
            // dimension is scanned once; ids of 0 or below are left out.
            HashSet<int> dims = new HashSet<int>();
            foreach (EntityChunkyShip ship in ships)
            {
                int dim = ship.WatchedAttributes.GetInt("dim", 0);
                if (dim > 0) dims.Add(dim);
            }

            foreach (ShipPositionRecord record in ShipPositionIndex.All())
            {
                if (record.SubDimensionId > 0) dims.Add(record.SubDimensionId);
            }

            if (dims.Count == 0) return shipChunks;

            const long chunkMapSizeX = 2097152L;
            const long chunkMapSizeZ = 2097152L;

            foreach (int dim in dims)
            {
                // For example, dim 4097 gives dimX 1 and dimZ 1, so the base is x 768 and z 768,
                // and x and z 767 to 769 are scanned at y 1280 and 1281.
                int dimX = dim % 4096;
                int dimZ = dim / 4096;
                int baseX = 256 + dimX * 512;
                int baseZ = 256 + dimZ * 512;
                int baseY = 1280;

                for (int dx = -XZ_RADIUS; dx <= XZ_RADIUS; dx++)
                {
                    for (int dy = 0; dy < Y_RANGE; dy++)
                    {
                        for (int dz = -XZ_RADIUS; dz <= XZ_RADIUS; dz++)
                        {
                            int cx = baseX + dx;
                            int cy = baseY + dy;
                            int cz = baseZ + dz;
                            // The long constants make the whole index long, so large chunk
                            // coordinates are not computed in int.
                            long index = (cy * chunkMapSizeZ + cz) * chunkMapSizeX + cx;

                            // Chunks that are not loaded are skipped and not counted.
                            ServerChunk chunk = server.GetLoadedChunk(index);
                            if (chunk != null)
                            {
                                chunk.DirtyForSaving = true;
                                shipChunks++;
                            }
                        }
                    }
                }
            }

            return shipChunks;
        }

        static int TryMarkViaWrapperChunks(EntityChunkyShip ship)
        {
            if (WrapperChunksField == null) return 0;
            if (ship.Dimension is not BlockAccessorMovable ba) return 0;

            // This returns 0 when the field value is not a dictionary.
            if (WrapperChunksField.GetValue(ba) is not IDictionary dict) return 0;

            int marked = 0;
            foreach (object val in dict.Values)
            {
                // Values that are not ServerChunk are neither marked nor counted.
                if (val is not ServerChunk sc) continue;
                sc.DirtyForSaving = true;
                marked++;
            }
            return marked;
        }
    }
}
