// Plain stand-in for the game's world on one side: collectibles, block accessor, entities, players.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public abstract class GameWorldBase : IWorldAccessor
    {
        public ILandClaimAPI Claims { get; } = new Vintagestory.Server.LandClaims();
        public readonly Universe Universe;
        public readonly List<Block> BlockList = new List<Block>();
        public readonly List<Item> ItemList = new List<Item>();
        public readonly Dictionary<AssetLocation, Block> BlocksByCode = new();
        public readonly Dictionary<AssetLocation, Item> ItemsByCode = new();
        public readonly Dictionary<AssetLocation, EntityProperties> EntityTypes = new();
        public readonly Dictionary<long, Entity> Entities = new Dictionary<long, Entity>();
        public readonly List<IPlayer> Players = new List<IPlayer>();
        public readonly EventManager Events;
        public readonly BlockAccessorBase Accessor;
        readonly TreeAttribute config = new TreeAttribute();

        protected GameWorldBase(Universe universe, EventManager events)
        {
            Universe = universe; Events = events; events.World = this;
            Accessor = new BlockAccessorBase(this);
            var air = new Block { Code = new AssetLocation("game:air"), BlockMaterial = EnumBlockMaterial.Air, Replaceable = 9999, Id = 0, CollisionBoxes = null, LightAbsorption = 0 };
            BlockList.Add(air); BlocksByCode[air.Code] = air;
        }

        public abstract EnumAppSide Side { get; }
        public ICoreAPI Api { get; set; }
        public ILogger Logger => Api.Logger;
        public IBlockAccessor BlockAccessor => Accessor;
        public IBulkBlockAccessor BulkBlockAccessor => Accessor;
        /// <summary>
        /// In the game, a bulk-update accessor keeps block changes until Commit is called; this
        /// stub ignores synchronize, relight and debug and hands back the shared accessor, so its
        /// changes apply at once.
        /// </summary>
        public IBulkBlockAccessor GetBlockAccessorBulkUpdate(bool synchronize, bool relight, bool debug = false) => Accessor;
        public IClassRegistryAPI ClassRegistry => Universe.ClassRegistry;
        public IGameCalendar Calendar => Universe.Calendar;
        public Random Rand => Universe.Rand;
        public long ElapsedMilliseconds => Universe.ElapsedMs;
        /// <summary>
        /// In the game, AllPlayers also lists players who are offline; this stub returns the same
        /// list for both properties.
        /// </summary>
        public IPlayer[] AllOnlinePlayers => Players.ToArray();
        public IPlayer[] AllPlayers => Players.ToArray();
        public IList<Block> Blocks => BlockList;
        public IList<Item> Items => ItemList;
        public IList<CollectibleObject> Collectibles => BlockList.Cast<CollectibleObject>().Concat(ItemList).ToList();
        public ITreeAttribute Config => config;
        public int SeaLevel => Universe.SeaLevel;
        public Dictionary<int, IMiniDimension> MiniDimensions => Universe.MiniDimensions;
        public int Seed => Universe.Seed;
        public int DefaultSpawnPosition_Y => Universe.SeaLevel + 1;
        public EntityPos DefaultSpawnPosition => new EntityPos(0, DefaultSpawnPosition_Y, 0);

        public void AddBlock(Block b) { b.Id = BlockList.Count; BlockList.Add(b); BlocksByCode[b.Code] = b; }
        public void AddItem(Item i) { i.Id = ItemList.Count + 1; ItemList.Add(i); ItemsByCode[i.Code] = i; }
        public Block GetBlock(int blockId) => blockId >= 0 && blockId < BlockList.Count ? BlockList[blockId] : null;
        public Block GetBlock(AssetLocation code) => code != null && BlocksByCode.TryGetValue(code, out var b) ? b : null;
        public Item GetItem(int itemId) => itemId >= 1 && itemId <= ItemList.Count ? ItemList[itemId - 1] : null;
        public Item GetItem(AssetLocation code) => code != null && ItemsByCode.TryGetValue(code, out var i) ? i : null;
        public CollectibleObject GetCollectibleObject(AssetLocation code) => (CollectibleObject)GetItem(code) ?? GetBlock(code);
        public Block[] SearchBlocks(AssetLocation wildcard) => BlockList.Where(b => wildcard.WildCardMatch(b.Code)).ToArray();
        public Item[] SearchItems(AssetLocation wildcard) => ItemList.Where(i => wildcard.WildCardMatch(i.Code)).ToArray();
        public IPlayer PlayerByUid(string playerUid) => Players.FirstOrDefault(p => p.PlayerUID == playerUid);
        public Entity GetEntityById(long entityId) => Entities.TryGetValue(entityId, out var e) ? e : null;
        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null) =>
            Entities.Values.Where(e => Math.Abs(e.Pos.X - position.X) <= horRange && Math.Abs(e.Pos.Z - position.Z) <= horRange && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(e))).ToArray();
        public Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null) =>
            GetEntitiesAround(position, horRange, vertRange, matches).OrderBy(e => e.Pos.XYZ.SquareDistanceTo(position)).FirstOrDefault();
        public IPlayer NearestPlayer(double x, double y, double z) => Players.OrderBy(p => p.Entity?.Pos.XYZ.SquareDistanceTo(new Vec3d(x, y, z)) ?? double.MaxValue).FirstOrDefault();
        public Entity SpawnItemEntity(ItemStack itemstack, BlockPos pos, Vec3d velocity = null) => SpawnItemEntity(itemstack, pos.ToVec3d_Center(), velocity);
        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            if (itemstack == null) return null;
            var e = new EntityItem { Itemstack = itemstack.Clone() };
            e.Properties.Code = new AssetLocation("game:item");
            e.Pos.SetPos(position);
            e.itemSpawnedMilliseconds = ElapsedMilliseconds;
            SpawnEntity(e);
            Logger.Notification("Dropped {0} at {1:0.#}, {2:0.#}, {3:0.#}", itemstack, position.X, position.Y, position.Z);
            return e;
        }
        public virtual void SpawnEntity(Entity entity)
        {
            entity.World = this; entity.Api = Api;
            if (entity.Properties?.Code != null && EntityTypes.TryGetValue(entity.Properties.Code, out var props) && entity.Behaviors.Count == 0)
                AddBehaviors(entity, props);
            Entities[entity.EntityId] = entity;
            entity.Initialize(entity.Properties, Api, 0);
            entity.OnEntitySpawn();
        }
        /// <summary>Adds the behaviours an entity type's JSON names for this side.</summary>
        public void AddBehaviors(Entity entity, EntityProperties props)
        {
            entity.Properties = props;
            foreach (var bj in props.BehaviorsAsJsonObj)
            {
                var sides = bj["side"].AsString();
                if (sides != null && !sides.Equals(Side.ToString(), StringComparison.OrdinalIgnoreCase)) continue;
                var t = Universe.ClassRegistry.GetEntityBehaviorClass(bj["code"].AsString());
                if (t == null) continue;
                var beh = (EntityBehavior)Activator.CreateInstance(t, entity);
                beh.properties = bj;
                entity.AddBehavior(beh);
            }
        }
        public void DespawnEntity(Entity entity, EntityDespawnData reason)
        {
            Entities.Remove(entity.EntityId);
            entity.State = EnumEntityState.Despawned;
            entity.OnEntityDespawn(reason);
        }
        /// <summary>
        /// Sound, particle and highlight calls have empty bodies in this stub, so nothing plays or
        /// shows; the game plays the sounds and shows the particles and highlights.
        /// </summary>
        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) { }
        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffsetFromCenter, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) { }
        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1) { }
        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) { }
        public void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null) { }
        public void SpawnParticles(float quantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float scale = 1, EnumParticleModel model = EnumParticleModel.Quad, IPlayer dualCallByPlayer = null) { }
        public void SpawnCubeParticles(BlockPos blockPos, Vec3d pos, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null) { }
        public void SpawnCubeParticles(Vec3d pos, ItemStack item, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null) { }
        public void HighlightBlocks(IPlayer player, int highlightSlotId, List<BlockPos> blocks, List<int> colors, EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary, float scale = 1) { }
        public void HighlightBlocks(IPlayer player, int highlightSlotId, List<BlockPos> blocks, EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary) { }
        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0) => Events.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
        public long RegisterCallback(Action<float> onDelayedCallbackTick, int millisecondDelay) => Events.RegisterCallback(onDelayedCallbackTick, millisecondDelay);
        public void UnregisterGameTickListener(long listenerId) => Events.UnregisterGameTickListener(listenerId);
        public void UnregisterCallback(long listenerId) => Events.UnregisterCallback(listenerId);
        /// <summary>
        /// Like the bulk accessor above, this ignores both flags and returns the shared accessor
        /// rather than a separate caching one.
        /// </summary>
        public ICachingBlockAccessor GetCachingBlockAccessor(bool synchronize, bool relight) => Accessor;
        /// <summary>Walks the line in tenth-block steps; the first solid block the filter lets count is selected.</summary>
        public void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null)
        {
            int steps = (int)(fromPos.DistanceTo(toPos) * 10);
            for (int i = 1; i <= steps; i++)
            {
                var pos = new Vec3d(GameMath.Lerp(fromPos.X, toPos.X, (double)i / steps), GameMath.Lerp(fromPos.Y, toPos.Y, (double)i / steps), GameMath.Lerp(fromPos.Z, toPos.Z, (double)i / steps)).AsBlockPos;
                var block = Accessor.GetBlock(pos);
                // The face is always UP in this stub and entities are never selected; the game
                // fills in the hit face and position and can select an entity.
                if (block.Id != 0 && (bfilter == null || bfilter(pos, block))) { blockSelection = new BlockSelection(pos, BlockFacing.UP, block); return; }
            }
        }

        /// <summary>Ticks every entity of this side.</summary>
        public void TickEntities(float dt)
        {
            foreach (var e in Entities.Values.ToArray())
            {
                // An entity that died with reason Removed leaves the world (as /kill-style removal does).
                if (!e.Alive && e.DespawnReason?.Reason == EnumDespawnReason.Removed)
                {
                    if (e is EntityItem item) Logger.Notification("Removed {0} at {1:0.#}, {2:0.#}, {3:0.#}", item.Itemstack, e.Pos.X, e.Pos.Y, e.Pos.Z);
                    DespawnEntity(e, e.DespawnReason); continue;
                }
                try { e.OnGameTick(dt); } catch (Exception ex) { Logger.Error("Exception ticking entity {0}: {1}", e.Code, ex); }
            }
        }
    }
}
