// Plain stand-in for the game's server API interfaces.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Server
{
    public enum EnumServerRunPhase { Standby, Start, Initialization, Configuration, LoadAssets, AssetsFinalize, LoadGamePre, ModsAndConfigReady, GameReady, WorldReady, RunGame, Shutdown, Exit }

    public delegate void PlayerDelegate(IServerPlayer byPlayer);
    public delegate void EntityDeathDelegate(Vintagestory.API.Common.Entities.Entity entity, DamageSource damageSource);
    public delegate void BlockBreakDelegate(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel);
    public delegate void BlockPlacedDelegate(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel, ItemStack withItemStack);
    public delegate void BlockUsedDelegate(IServerPlayer byPlayer, BlockSelection blockSel);
    public delegate EnumWorldAccessResponse TestBlockAccessDelegate(IPlayer player, BlockSelection blockSel, EnumBlockAccessFlags accessType, ref string claimant, EnumWorldAccessResponse response);
    public delegate void BlockBreakingDelegate(IServerPlayer byPlayer, BlockSelection blockSel, ref float dropQuantityMultiplier, ref EnumHandling handling);

    public interface IServerPlayer : IPlayer
    {
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
        void SendIngameError(string code, string message = null, params object[] langparams);
        void SetModData<T>(string key, T data);
        T GetModData<T>(string key, T defaultValue = default);
        void SetModdata(string key, byte[] data);
        int ClientId { get; }
        byte[] GetModdata(string key);
        void Disconnect(string message);
        IServerPlayerData ServerData { get; }
        EnumClientState ConnectionState { get; }
    }

    public interface IServerPlayerData { string RoleCode { get; } }
    public enum EnumClientState { Offline, Connecting, Connected, Playing, Queued }

    public interface IServerWorldAccessor : IWorldAccessor
    {
        void PlaySoundFor(AssetLocation location, IPlayer forPlayer, bool randomizePitch = true, float range = 32, float volume = 1);
        Dictionary<long, Vintagestory.API.Common.Entities.Entity> LoadedEntities { get; }
        void DespawnEntity(Vintagestory.API.Common.Entities.Entity entity, Vintagestory.API.Common.Entities.EntityDespawnData reason);
    }

    public interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerCreate;
        event PlayerDelegate PlayerJoin;
        event PlayerDelegate PlayerNowPlaying;
        event PlayerDelegate PlayerLeave;
        event PlayerDelegate PlayerDisconnect;
        event Action SaveGameLoaded;
        event Action SaveGameCreated;
        event Action GameWorldSave;
        event BlockBreakDelegate DidBreakBlock;
        event BlockPlacedDelegate DidPlaceBlock;
        event BlockUsedDelegate DidUseBlock;
        event BlockBreakingDelegate BreakBlock;
        event EntityDeathDelegate OnEntityDeath;
        event TestBlockAccessDelegate OnTestBlockAccess;
        event ChunkColumnLoadedDelegate ChunkColumnLoaded;
        void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
        void Timer(Action handler, double interval);
    }

    public interface ISaveGame
    {
        void StoreData(string name, byte[] value);
        byte[] GetData(string name);
        void StoreData<T>(string name, T data);
        T GetData<T>(string name, T defaultValue = default);
        string WorldName { get; }
        bool IsNew { get; }
        int Seed { get; }
    }

    public interface IWorldManagerAPI
    {
        IMapChunk GetMapChunk(int chunkX, int chunkZ);
        Dictionary<long, IMapRegion> AllLoadedMapRegions { get; }
        Vintagestory.API.MathTools.Vec3i MapRegionPosFromIndex2D(long index);
        int? GetSurfacePosY(int posX, int posZ);
        ISaveGame SaveGame { get; }
        int MapSizeX { get; }
        int MapSizeY { get; }
        int MapSizeZ { get; }
        int Seed { get; }
        int RegionSize { get; }
        IMapRegion GetMapRegion(int regionX, int regionZ);
        int ChunkSize => 32;
        /// <summary>
        /// The default body does nothing, so no chunk columns load unless an implementing class
        /// overrides it; in the game this loads the columns between the two corners.
        /// </summary>
        void LoadChunkColumnPriority(int chunkX1, int chunkZ1, int chunkX2, int chunkZ2, ChunkLoadOptions options = null) { }
        /// <summary>
        /// Also does nothing by default, unlike the game, which loads that column in the given
        /// dimension.
        /// </summary>
        void LoadChunkColumnForDimension(int chunkX, int chunkZ, int dim) { }
    }

    public interface IServerAPI
    {
        ILogger Logger { get; }
        IServerPlayer[] Players { get; }
        void LogNotification(string message, params object[] args);
        IMiniDimension GetMiniDimension(int subDimensionId);
        void SetMiniDimension(IMiniDimension dim, int subDimensionId);
        int LoadMiniDimension(IMiniDimension dim);
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerWorldAccessor World { get; }
        new IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
        IWorldManagerAPI WorldManager { get; }
        IServerAPI Server { get; }
        void SendMessage(IPlayer player, int groupId, string message, EnumChatType chatType, string data = null);
        void SendMessageToGroup(int groupId, string message, EnumChatType chatType, string data = null);
        void BroadcastMessageToAllGroups(string message, EnumChatType chatType, string data = null);
        void SendIngameError(IServerPlayer plr, string errorCode, string text = null, params object[] langparams);
        void SendIngameDiscovery(IServerPlayer plr, string discoveryCode, string text = null, params object[] langparams);
    }

    public static class GlobalConstantsServer { public const int GeneralChatGroup = 0; }
}
