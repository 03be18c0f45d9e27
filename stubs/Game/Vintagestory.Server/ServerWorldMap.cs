// Plain stand-in for the game's server's chunk map: chunk indexes and relighting after block changes (lighting is not simulated).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.Server
{
    public class ServerWorldMap
    {
        public readonly object LightingTasksLock = new object();
        public readonly Queue<Vintagestory.Common.UpdateLightingTask> LightingTasks = new Queue<Vintagestory.Common.UpdateLightingTask>();
        public const int ChunkSize = 32;
        public long ChunkIndex3D(int chunkX, int chunkY, int chunkZ, int dim) => ((long)(chunkY + dim * 1024) * 65536 + chunkZ) * 65536 + chunkX;
        public virtual void UpdateLighting(int oldblockid, int newblockid, BlockPos pos) { }
        public virtual void UpdateLightingAfterAbsorptionChange(int oldAbsorption, int newAbsorption, BlockPos pos) { }
        /// <summary>
        /// Always null here; the game gives the loaded chunk.
        /// </summary>
        public IWorldChunk GetServerChunk(int chunkX, int chunkY, int chunkZ) => null;
        /// <summary>
        /// Empty: nothing is resent to clients, unlike the game.
        /// </summary>
        public void MarkChunkDirty(int chunkX, int chunkY, int chunkZ, bool priority = false, bool sunRelight = false, Action onRetrieved = null, bool fireEvent = true, bool edgeOnly = false) { }
    }
}
