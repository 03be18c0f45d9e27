// Plain stand-in for the game's world access: players, world, block accessor, calendar.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumGameMode { Guest, Survival, Creative, Spectator }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        ItemSlot OffhandHotbarSlot { get; }
        bool DropItem(ItemSlot slot, bool fullstack = false);
        object OpenInventory(IInventory inventory);
        object CloseInventoryAndSync(IInventory inventory);
        IInventory GetOwnInventory(string className);
        IInventory GetHotbarInventory();
        bool TryGiveItemstack(ItemStack itemstack, bool dropOnFloor = false);
        bool Find(System.Func<ItemSlot, bool> matcher);
        Dictionary<string, IInventory> Inventories { get; }
        ItemSlot MouseItemSlot { get; }
        void BroadcastHotbarSlot();
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        BlockSelection CurrentBlockSelection { get; }
        EntitySelection CurrentEntitySelection { get; }
        IPlayerInventoryManager InventoryManager { get; }
        EnumGameMode WorldData_CurrentGameMode { get; }
        IWorldPlayerData WorldData { get; }
        string[] Privileges { get; }
        bool HasPrivilege(string privilegeCode);
    }

    public interface IWorldPlayerData
    {
        float PickingRange { get; }
        EnumGameMode CurrentGameMode { get; set; }
        EntityControls EntityControls { get; }
        string PlayerUID { get; }
        byte[] GetModdata(string key);
        void SetModdata(string key, byte[] data);
        void SetModData<T>(string key, T data);
        T GetModData<T>(string key, T defaultValue = default);
        void RemoveModdata(string key);
    }

    public interface IGameCalendar
    {
        double TotalHours { get; }
        double TotalDays { get; }
        long ElapsedSeconds { get; }
        float HoursPerDay { get; }
        int DaysPerYear { get; }
        int DaysPerMonth { get; }
        float HourOfDay { get; }
        float DayLightStrength { get; }
        int Year { get; }
        int Month { get; }
        float SpeedOfTime { get; }
        float CalendarSpeedMul { get; }
        float YearRel { get; }
        EnumSeason GetSeason(BlockPos pos);
        float GetSeasonRel(BlockPos pos);
        void Add(float hours);
        double OnGetLatitude(double z);
        float GetDayLightStrength(double x, double z);
        Vec3f GetSunPosition(Vec3d pos, double totalDays);
        EnumMoonPhase MoonPhase { get; }
        double MoonPhaseExact { get; }
        float MoonPhaseBrightness { get; }
        void SetTimeSpeedModifier(string name, float speed);
    }

    public enum EnumSeason { Spring, Summer, Fall, Winter }

    public interface IWorldAccessor
    {
        ILandClaimAPI Claims { get; }
        EnumAppSide Side { get; }
        ICoreAPI Api { get; }
        ILogger Logger { get; }
        IBlockAccessor BlockAccessor { get; }
        IBulkBlockAccessor BulkBlockAccessor { get; }
        IBulkBlockAccessor GetBlockAccessorBulkUpdate(bool synchronize, bool relight, bool debug = false);
        IClassRegistryAPI ClassRegistry { get; }
        IGameCalendar Calendar { get; }
        Random Rand { get; }
        long ElapsedMilliseconds { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IPlayer[] AllPlayers { get; }
        IList<Block> Blocks { get; }
        IList<Item> Items { get; }
        IList<CollectibleObject> Collectibles { get; }
        ITreeAttribute Config { get; }
        int SeaLevel { get; }
        int Seed { get; }
        int DefaultSpawnPosition_Y { get; }
        EntityPos DefaultSpawnPosition { get; }
        Block GetBlock(int blockId);
        Block GetBlock(AssetLocation code);
        Item GetItem(int itemId);
        Item GetItem(AssetLocation code);
        CollectibleObject GetCollectibleObject(AssetLocation code);
        Block[] SearchBlocks(AssetLocation wildcard);
        Item[] SearchItems(AssetLocation wildcard);
        IPlayer PlayerByUid(string playerUid);
        Entity GetEntityById(long entityId);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        IPlayer NearestPlayer(double x, double y, double z);
        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        Entity SpawnItemEntity(ItemStack itemstack, BlockPos pos, Vec3d velocity = null);
        void SpawnEntity(Entity entity);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffsetFromCenter, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null);
        void SpawnParticles(float quantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float scale = 1, EnumParticleModel model = EnumParticleModel.Quad, IPlayer dualCallByPlayer = null);
        void SpawnCubeParticles(BlockPos blockPos, Vec3d pos, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null);
        void SpawnCubeParticles(Vec3d pos, ItemStack item, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null);
        void HighlightBlocks(IPlayer player, int highlightSlotId, List<BlockPos> blocks, List<int> colors, EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary, float scale = 1);
        void HighlightBlocks(IPlayer player, int highlightSlotId, List<BlockPos> blocks, EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary);
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        long RegisterCallback(Action<float> onDelayedCallbackTick, int millisecondDelay);
        void UnregisterGameTickListener(long listenerId);
        void UnregisterCallback(long listenerId);
        ICachingBlockAccessor GetCachingBlockAccessor(bool synchronize, bool relight);
        void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null);
    }

    public delegate bool ActionConsumable<T>(T t);
    public delegate bool ActionBoolReturn<T>(T t);
    public enum EnumParticleModel { Quad, Cube }
    public enum EnumHighlightBlocksMode { Absolute, AttachedToSelectedBlock, CenteredToSelectedBlock, AttachedToBlockSelectionIndex, CenteredToBlockSelectionIndex }
    public enum EnumHighlightShape { Arbitrary, Cube, Cylinder, Ball, Cubes }
    /// <summary>What a particle spawner asks of its properties; the stand-in draws no particles, so each has a plain default.</summary>
    public interface IParticlePropertiesProvider
    {
        Vec3d Pos => null;
        bool IgnoreUserConfig => false; bool Async => false; float ParentVelocityWeight => 0; bool DieInLiquid => false; bool SwimOnLiquid => false;
        float Bounciness => 0; bool DieInAir => false; bool DieOnRainHeightmap => false; float Quantity => 1; Vec3f ParentVelocity => null; int LightEmission => 0;
        EvolvingNatFloat OpacityEvolve => null; EvolvingNatFloat RedEvolve => null; EvolvingNatFloat GreenEvolve => null; EvolvingNatFloat BlueEvolve => null;
        EnumParticleModel ParticleModel => EnumParticleModel.Quad; float Size => 1; EvolvingNatFloat SizeEvolve => null; EvolvingNatFloat[] VelocityEvolve => null;
        float GravityEffect => 1; float LifeLength => 1; int VertexFlags => 0; bool SelfPropelled => false; bool TerrainCollision => true;
        float SecondarySpawnInterval => 0; IParticlePropertiesProvider[] SecondaryParticles => null; IParticlePropertiesProvider[] DeathParticles => null; bool RandomVelocityChange => false;
        void Init(ICoreAPI api) { }
        void BeginParticle() { }
        Vec3f GetVelocity(Vec3d pos) => new Vec3f();
        int GetRgbaColor(Vintagestory.API.Client.ICoreClientAPI capi) => 0;
        /// <summary>
        /// By default ToBytes writes nothing and FromBytes reads nothing, so a provider that does
        /// not override them carries no state when sent; in the game each provider writes and reads
        /// its own fields.
        /// </summary>
        void ToBytes(System.IO.BinaryWriter writer) { }
        void FromBytes(System.IO.BinaryReader reader, IWorldAccessor resolver) { }
        void PrepareForSecondarySpawn(Vintagestory.API.Client.ParticleBase particleInstance) { }
    }

    public interface IBlockAccessor
    {
        int MapSizeX { get; }
        int MapSizeY { get; }
        int MapSizeZ { get; }
        Block GetBlock(BlockPos pos);
        Block GetBlock(BlockPos pos, int layer);
        Block GetBlock(int x, int y, int z);
        Block GetBlockRaw(int x, int y, int z, int layer = 0);
        Block GetBlock(int x, int y, int z, int layer);
        Block GetBlock(AssetLocation code);
        Block GetBlock(int blockId);
        Block GetMostSolidBlock(BlockPos pos);
        int GetBlockId(BlockPos pos);
        void SetBlock(int blockId, BlockPos pos);
        void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack);
        void SetBlock(int blockId, BlockPos pos, int layer);
        void ExchangeBlock(int blockId, BlockPos pos);
        int Commit();
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1);
        BlockEntity GetBlockEntity(BlockPos position);
        T GetBlockEntity<T>(BlockPos position) where T : BlockEntity;
        void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null);
        void RemoveBlockEntity(BlockPos position);
        void MarkBlockEntityDirty(BlockPos pos);
        void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null);
        void MarkBlockDirty(BlockPos pos, Action onRetesselated);
        void TriggerNeighbourBlockUpdate(BlockPos pos);
        ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0);
        ClimateCondition GetClimateAt(BlockPos pos, ClimateCondition baseClimate, EnumGetClimateMode mode, double totalDays);
        ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode);
        Vec3d GetWindSpeedAt(Vec3d pos);
        Vec3d GetWindSpeedAt(BlockPos pos);
        int GetRainMapHeightAt(int posX, int posZ);
        int GetRainMapHeightAt(BlockPos pos);
        IMapRegion GetMapRegion(int regionX, int regionZ);
        int GetLightLevel(BlockPos pos, EnumLightLevelType type);
        int GetLightLevel(int x, int y, int z, EnumLightLevelType type);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
        IWorldChunk GetChunkAtBlockPos(int posX, int posY, int posZ);
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
        bool IsValidPos(BlockPos pos);
        Block GetBlockOrNull(int x, int y, int z, int layer = 0);
        IMiniDimension CreateMiniDimension(Vec3d pos);
        void WalkBlocks(BlockPos minPos, BlockPos maxPos, Action<Block, int, int, int> onBlock, bool centerOrder = false);
    }

    public interface IBulkBlockAccessor : IBlockAccessor { }
    public interface ICachingBlockAccessor : IBlockAccessor { void Begin(); }
    public interface IWorldChunk
    {
        Dictionary<BlockPos, BlockEntity> BlockEntities { get; }
        HashSet<int> LightPositions => null;
        /// <summary>
        /// Each read builds a new ChunkLight, so light written into one read is gone at the next,
        /// unless an implementer overrides it; a game chunk keeps one light store.
        /// </summary>
        ChunkLight Lighting => new ChunkLight();
        /// <summary>
        /// By default this does nothing; in the game it marks the chunk so the server stores it on
        /// the next save.
        /// </summary>
        void MarkModified() { }
        BlockEntity GetLocalBlockEntityAtBlockPos(BlockPos pos) => BlockEntities.TryGetValue(pos, out var be) ? be : null;
    }
    public enum EnumLightLevelType { OnlyBlockLight, OnlySunLight, MaxLight, MaxTimeOfDayLight, TimeOfDaySunLight, Sunbrightness }
    public enum EnumGetClimateMode { WorldGenValues, NowValues, ForSuppliedDate_TemperatureOnly, ForSuppliedDate_TemperatureRainfallOnly, ForSuppliedDateValues }

    public class ClimateCondition
    {
        public float Temperature;
        public float WorldGenTemperature;
        public float Rainfall;
        public float WorldgenRainfall;
        public float Fertility;
        public float ForestDensity;
        public float ShrubDensity;
        public float GeologicActivity;
        public float RainCloudOverlay;
        public float SunnyDays;
        public ClimateCondition Clone() => (ClimateCondition)MemberwiseClone();
    }
}
