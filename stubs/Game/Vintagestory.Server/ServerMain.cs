// Plain stand-in for the game's server: its world, events, save game and core API.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server.Systems;

namespace Vintagestory.Server
{
    public class ServerEventManager : EventManager, IServerEventAPI
    {
        public event PlayerDelegate PlayerCreate, PlayerJoin, PlayerNowPlaying, PlayerLeave, PlayerDisconnect;
        public event Action SaveGameLoaded, SaveGameCreated, GameWorldSave;
        public event BlockBreakDelegate DidBreakBlock;
        public event BlockPlacedDelegate DidPlaceBlock;
        public event BlockUsedDelegate DidUseBlock;
        public event BlockBreakingDelegate BreakBlock;
        public event EntityDeathDelegate OnEntityDeath;
        public event TestBlockAccessDelegate OnTestBlockAccess;
        /// <summary>Asks each OnTestBlockAccess listener in turn; each gets the response so far.</summary>
        public EnumWorldAccessResponse TestBlockAccess(IPlayer player, BlockSelection sel, EnumBlockAccessFlags access)
        {
            string claimant = null; var response = EnumWorldAccessResponse.Granted;
            foreach (TestBlockAccessDelegate d in OnTestBlockAccess?.GetInvocationList() ?? Array.Empty<Delegate>()) response = d(player, sel, access, ref claimant, response);
            return response;
        }
        public void TriggerEntityDeath(Entity entity, DamageSource source) => OnEntityDeath?.Invoke(entity, source);
        public void TriggerDidBreakBlock(IServerPlayer p, int oldBlockId, BlockSelection sel) => DidBreakBlock?.Invoke(p, oldBlockId, sel);
        public void TriggerBreakBlock(IServerPlayer p, BlockSelection sel, ref float dropQuantityMultiplier, ref EnumHandling handling) => BreakBlock?.Invoke(p, sel, ref dropQuantityMultiplier, ref handling);
        public void TriggerDidPlaceBlock(IServerPlayer p, int oldBlockId, BlockSelection sel, ItemStack stack) => DidPlaceBlock?.Invoke(p, oldBlockId, sel, stack);
        public event ChunkColumnLoadedDelegate ChunkColumnLoaded;
        readonly List<(EnumServerRunPhase phase, Action handler)> runPhaseHandlers = new();
        public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler) => runPhaseHandlers.Add((runPhase, handler));
        public void Timer(Action handler, double interval) => RegisterGameTickListener(dt => handler(), (int)(interval * 1000));
        public void TriggerRunPhase(EnumServerRunPhase phase) { foreach (var (p, h) in runPhaseHandlers.ToArray()) if (p == phase) h(); }
        public void TriggerPlayerCreate(IServerPlayer p) => PlayerCreate?.Invoke(p);
        public void TriggerPlayerJoin(IServerPlayer p) => PlayerJoin?.Invoke(p);
        public void TriggerPlayerNowPlaying(IServerPlayer p) => PlayerNowPlaying?.Invoke(p);
        public void TriggerPlayerLeave(IServerPlayer p) { PlayerLeave?.Invoke(p); PlayerDisconnect?.Invoke(p); }
        /// <summary>
        /// Every load fires SaveGameCreated too here, unlike the game, which fires it only when a
        /// new save game is made.
        /// </summary>
        public void TriggerSaveGameLoaded() { SaveGameCreated?.Invoke(); SaveGameLoaded?.Invoke(); }
        public void TriggerGameWorldSave() => GameWorldSave?.Invoke();
    }

    public class SaveGame : ISaveGame
    {
        readonly Universe universe;
        public SaveGame(Universe universe) { this.universe = universe; }
        public void StoreData(string name, byte[] value) => universe.SaveData[name] = value;
        public byte[] GetData(string name) => universe.SaveData.TryGetValue(name, out var d) ? d : null;
        public void StoreData<T>(string name, T data) => StoreData(name, Vintagestory.API.Util.SerializerUtil.Serialize(data));
        public T GetData<T>(string name, T defaultValue = default) => GetData(name) is byte[] d ? Vintagestory.API.Util.SerializerUtil.Deserialize<T>(d) : defaultValue;
        public string WorldName => "standin";
        public bool IsNew => universe.SaveData.Count == 0;
        public int Seed => 12345;
    }

    public class ServerMain : GameWorldBase, IServerWorldAccessor, IWorldManagerAPI, IServerAPI
    {
        public ServerUdpNetwork ServerUdpNetwork = new ServerUdpNetwork();
        /// <summary>The connected clients by client id (the host adds the joined player's).</summary>
        public readonly Dictionary<int, ConnectedClient> Clients = new Dictionary<int, ConnectedClient>();
        public ServerMain(Universe universe) : base(universe, new ServerEventManager()) { SaveGame = new SaveGame(universe); }
        public override EnumAppSide Side => EnumAppSide.Server;
        /// <summary>
        /// Every position counts as fully loaded here, unlike the game, which checks whether that
        /// chunk is loaded.
        /// </summary>
        public bool IsFullyLoadedChunk(Vintagestory.API.MathTools.BlockPos pos) => true;
        /// <summary>
        /// No sound plays in this stub; the game plays it for that player.
        /// </summary>
        public void PlaySoundFor(AssetLocation location, IPlayer forPlayer, bool randomizePitch = true, float range = 32, float volume = 1) { }
        public Dictionary<long, Entity> LoadedEntities => Entities;
        public ISaveGame SaveGame { get; }
        public ServerWorldMap WorldMap { get; } = new ServerWorldMap();
        /// <summary>
        /// Each call gives a new empty map chunk here, unlike the game, which gives the loaded one
        /// or null.
        /// </summary>
        public IMapChunk GetMapChunk(int chunkX, int chunkZ) => new MapChunk();
        public Dictionary<long, IMapRegion> AllLoadedMapRegions => LoadedRegions().ToDictionary(kv => ((long)kv.Key.Item2 << 32) | (uint)kv.Key.Item1, kv => (IMapRegion)kv.Value);
        public Vintagestory.API.MathTools.Vec3i MapRegionPosFromIndex2D(long index) => new Vintagestory.API.MathTools.Vec3i((int)(index & 0xFFFFFFFF), 0, (int)(index >> 32));
        public int? GetSurfacePosY(int posX, int posZ) => Accessor.GetRainMapHeightAt(posX, posZ);
        public int MapSizeX => Accessor.MapSizeX;
        public int MapSizeY => Accessor.MapSizeY;
        public int MapSizeZ => Accessor.MapSizeZ;
        public int Seed => SaveGame.Seed;
        public int RegionSize => 512;
        public readonly Dictionary<(int, int), MapRegion> MapRegions = new();
        public IMapRegion GetMapRegion(int regionX, int regionZ) => LoadedRegions().TryGetValue((regionX, regionZ), out var r) ? r : null;
        Dictionary<(int, int), MapRegion> LoadedRegions() { ServerMapRegions.LoadAround(this); return MapRegions; }
        public IServerPlayer[] Players_ => Players.Cast<IServerPlayer>().ToArray();
        IServerPlayer[] IServerAPI.Players => Players_;
        public void LogNotification(string message, params object[] args) => Logger.Notification(message, args);
        /// <summary>
        /// Always null in this stub, unlike the game, which gives the loaded chunk at that index.
        /// </summary>
        public ServerChunk GetLoadedChunk(long index) => null;
        public IMiniDimension GetMiniDimension(int subDimensionId) => MiniDimensions.TryGetValue(subDimensionId, out var d) ? d : null;
        public void SetMiniDimension(IMiniDimension dim, int subDimensionId) { dim.SetSubDimensionId(subDimensionId); MiniDimensions[subDimensionId] = dim; }
        public int LoadMiniDimension(IMiniDimension dim) { int id = MiniDimensions.Count + 1; while (MiniDimensions.ContainsKey(id)) id++; SetMiniDimension(dim, id); return id; }
    }

    public class ServerCoreAPI : CoreApiBase, ICoreServerAPI
    {
        public readonly ServerMain server;
        public readonly NetworkApi network;
        public ServerCoreAPI(Universe universe, AssetManager assets) : base(universe, assets)
        {
            server = new ServerMain(universe) { Api = this };
            network = new NetworkApi(universe, true);
            Logger = new Logger("Server");
            server.Events.Logger = Logger;
        }
        public override EnumAppSide Side => EnumAppSide.Server;
        public override GameWorldBase WorldBase => server;
        public override INetworkAPI Network => network;
        IServerWorldAccessor ICoreServerAPI.World => server;
        IServerEventAPI ICoreServerAPI.Event => (ServerEventManager)server.Events;
        IServerNetworkAPI ICoreServerAPI.Network => network;
        public IWorldManagerAPI WorldManager => server;
        public IServerAPI Server => server;
        public void SendMessage(IPlayer player, int groupId, string message, EnumChatType chatType, string data = null) => (player as IServerPlayer)?.SendMessage(groupId, message, chatType, data);
        /// <summary>
        /// The group id is ignored and every player gets the message, unlike the game, which sends
        /// only to that group's members.
        /// </summary>
        public void SendMessageToGroup(int groupId, string message, EnumChatType chatType, string data = null) => BroadcastMessageToAllGroups(message, chatType, data);
        public void BroadcastMessageToAllGroups(string message, EnumChatType chatType, string data = null) { foreach (IServerPlayer p in server.Players) p.SendMessage(groupId: 0, message, chatType, data); }
        public void SendIngameError(IServerPlayer plr, string errorCode, string text = null, params object[] langparams) => plr.SendIngameError(errorCode, text, langparams);
        /// <summary>
        /// Shown as a plain chat notification here, unlike the game, which shows a discovery on
        /// screen.
        /// </summary>
        public void SendIngameDiscovery(IServerPlayer plr, string discoveryCode, string text = null, params object[] langparams) => plr.SendMessage(0, text ?? discoveryCode, EnumChatType.Notification);
    }
}
