// Plain stand-in for the game's block accessor over the in-memory block grid; one per side.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public class BlockAccessorBase : IBulkBlockAccessor, ICachingBlockAccessor
    {
        /// <summary>
        /// Does nothing here; the game's accessor takes the removed light out of the surrounding
        /// blocks.
        /// </summary>
        public void RemoveBlockLight(byte[] oldLightHsv, BlockPos pos) { }
        public readonly GameWorldBase world;
        public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new Dictionary<BlockPos, BlockEntity>();
        protected IWorldAccessor worldAccessor;
        public BlockAccessorBase(GameWorldBase world, Dictionary<BlockPos, BlockEntity> blockEntities = null) { this.world = world; worldAccessor = world; if (blockEntities != null) BlockEntities = blockEntities; }
        Universe U => world.Universe;
        /// <summary>
        /// Fixed here; the game takes map width and length from the world's settings.
        /// </summary>
        public int MapSizeX => 1024000;
        public int MapSizeY => U.MapSizeY;
        public int MapSizeZ => 1024000;
        /// <summary>
        /// Writes apply at once, so Commit returns 0; the game's bulk accessor holds them until
        /// Commit.
        /// </summary>
        public int Commit() => 0;
        public void Begin() { }
        /// <summary>
        /// Only height is checked; the game also checks X and Z against the map size.
        /// </summary>
        public bool IsValidPos(BlockPos pos) => pos.Y >= 0 && pos.Y < MapSizeY;
        public int GetBlockId(BlockPos pos) => U.Blocks.TryGetValue(Key(pos), out var id) ? id : 0;
        static BlockPos Key(BlockPos p) => new BlockPos(p.X, p.Y, p.Z, p.dimension);
        public Block GetBlock(BlockPos pos) => world.GetBlock(GetBlockId(pos));
        /// <summary>
        /// The layer is ignored: a position holds one block here, while the game keeps a separate
        /// fluid layer.
        /// </summary>
        public Block GetBlock(BlockPos pos, int layer) => GetBlock(pos);
        public Block GetBlock(int x, int y, int z) => GetBlock(new BlockPos(x, y, z));
        public Block GetBlockRaw(int x, int y, int z, int layer = 0) => GetBlock(new BlockPos(x, y, z));
        public Block GetBlock(int x, int y, int z, int layer) => GetBlock(new BlockPos(x, y, z));
        public Block GetBlock(AssetLocation code) => world.GetBlock(code);
        public Block GetBlock(int blockId) => world.GetBlock(blockId);
        public Block GetMostSolidBlock(BlockPos pos) => GetBlock(pos);
        public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, null);
        public void SetBlock(int blockId, BlockPos pos, int layer) => SetBlock(blockId, pos, null);
        public void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack)
        {
            var key = Key(pos);
            var old = GetBlock(key);
            if (old.Id != 0 && old.Id != blockId) old.OnBlockRemoved(world, key.Copy());
            if (blockId == 0) U.Blocks.Remove(key); else U.Blocks[key] = blockId;
            U.PendingClientSync.Add(key);
            if (blockId != 0) GetBlock(key).OnBlockPlaced(world, key.Copy(), byItemstack);
            TriggerNeighbourBlockUpdate(key);
            MiniDimensionWritten(key);
        }
        /// <summary>A block written in a mini-dimension's slot updates that dimension's mass and centre of mass.</summary>
        void MiniDimensionWritten(BlockPos key)
        {
            if (key.dimension == 1 && U.MiniDimensions.TryGetValue(Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(key.X, key.Z), out var md))
                (md as BlockAccessorMovable)?.RecalculateCenterOfMass(world);
        }
        public void ExchangeBlock(int blockId, BlockPos pos)
        {
            var key = Key(pos);
            U.Blocks[key] = blockId;
            U.PendingClientSync.Add(key);
            if (BlockEntities.TryGetValue(key, out var be)) be.OnExchanged(world.GetBlock(blockId));
            MiniDimensionWritten(key);
        }
        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => GetBlock(pos).OnBlockBroken(world, Key(pos), byPlayer, dropQuantityMultiplier);
        public BlockEntity GetBlockEntity(BlockPos position) => position != null && BlockEntities.TryGetValue(Key(position), out var be) ? be : null;
        public T GetBlockEntity<T>(BlockPos position) where T : BlockEntity => GetBlockEntity(position) as T;
        public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null)
        {
            var key = Key(position);
            // A block entity spawned where one stands replaces it; the old one is let go as if unloaded.
            if (BlockEntities.TryGetValue(key, out var old)) old.OnBlockUnloaded();
            var be = CreateBlockEntity(classname, key);
            if (be == null) return;
            be.Initialize(world.Api);
            be.OnBlockPlaced(byItemStack);
            U.PendingClientSync.Add(key);
        }
        /// <summary>Creates a block entity with its behaviours at a position, not yet initialized.</summary>
        public BlockEntity CreateBlockEntity(string classname, BlockPos key)
        {
            var be = U.ClassRegistry.CreateBlockEntity(classname);
            if (be == null) { world.Logger.Warning("Block entity class {0} not registered", classname); return null; }
            be.Pos = key.Copy();
            be.CreateBehaviors(GetBlock(key), world);
            BlockEntities[key] = be;
            return be;
        }
        public void RemoveBlockEntity(BlockPos position)
        {
            var key = Key(position);
            if (BlockEntities.TryGetValue(key, out var be)) { BlockEntities.Remove(key); be.OnBlockRemoved(); U.PendingClientSync.Add(key); }
        }
        public void MarkBlockEntityDirty(BlockPos pos) { if (world.Side == EnumAppSide.Server) U.PendingClientSync.Add(Key(pos)); }
        public void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null) { }
        /// <summary>
        /// The callback runs at once; the game runs it once the chunk is retesselated.
        /// </summary>
        public void MarkBlockDirty(BlockPos pos, Action onRetesselated) => onRetesselated?.Invoke();
        public void TriggerNeighbourBlockUpdate(BlockPos pos)
        {
            foreach (var f in BlockFacing.ALLFACES)
            {
                var n = pos.AddCopy(f);
                var b = GetBlock(n);
                if (b.Id != 0) b.OnNeighbourBlockChange(world, n, pos);
            }
        }
        /// <summary>
        /// One shared climate for every position and time; the game varies it by place and time.
        /// </summary>
        public virtual ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0)
        {
            var c = U.Climate.Clone();
            if (mode == EnumGetClimateMode.WorldGenValues) c.Temperature = c.WorldGenTemperature;
            return c;
        }
        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode) => GetClimateAt(pos, mode, 0);
        public virtual ClimateCondition GetClimateAt(BlockPos pos, ClimateCondition baseClimate, EnumGetClimateMode mode, double totalDays) => baseClimate ?? U.Climate.Clone();
        public Vec3d GetWindSpeedAt(Vec3d pos) => U.Wind.Clone();
        public Vec3d GetWindSpeedAt(BlockPos pos) => U.Wind.Clone();
        public int GetRainMapHeightAt(int posX, int posZ)
        {
            int top = 0;
            foreach (var kv in U.Blocks) if (kv.Key.X == posX && kv.Key.Z == posZ && kv.Key.Y > top) top = kv.Key.Y;
            return top;
        }
        public int GetRainMapHeightAt(BlockPos pos) => GetRainMapHeightAt(pos.X, pos.Z);
        public IMapRegion GetMapRegion(int regionX, int regionZ) => (world as Vintagestory.Server.ServerMain)?.GetMapRegion(regionX, regionZ);
        public int GetLightLevel(int x, int y, int z, EnumLightLevelType type) => GetLightLevel(new BlockPos(x, y % 32768, z, y / 32768), type);
        /// <summary>
        /// Fixed levels: block light 0, sunlight 22 in the open or 4 below a block; the game
        /// computes both.
        /// </summary>
        public int GetLightLevel(BlockPos pos, EnumLightLevelType type) => type == EnumLightLevelType.OnlyBlockLight ? 0 : (GetRainMapHeightAt(pos) > pos.Y ? 4 : 22);
        public Block GetBlockOrNull(int x, int y, int z, int layer = 0) => U.Blocks.TryGetValue(new BlockPos(x, y % 32768, z, y / 32768), out var id) ? world.GetBlock(id) : null;
        public IMiniDimension CreateMiniDimension(Vec3d pos) => new BlockAccessorMovable(this, pos);
        public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => new WorldChunk { BlockEntities = BlockEntities };
        public IWorldChunk GetChunkAtBlockPos(int posX, int posY, int posZ) => new WorldChunk { BlockEntities = BlockEntities };
        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => new WorldChunk { BlockEntities = BlockEntities };
        public void WalkBlocks(BlockPos minPos, BlockPos maxPos, Action<Block, int, int, int> onBlock, bool centerOrder = false)
        {
            for (int x = minPos.X; x <= maxPos.X; x++)
                for (int y = minPos.Y; y <= maxPos.Y; y++)
                    for (int z = minPos.Z; z <= maxPos.Z; z++)
                        onBlock(GetBlock(x, y, z), x, y, z);
        }
    }
}
