// Plain stand-in for the game's server-side player: messages, mod data, spawn position and reach.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.Server
{
    public class ServerPlayer : PlayerBase, IServerPlayer, IServerPlayerData
    {
        public ServerPlayer(PlayerState state) : base(state) { }
        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null) => State.OnMessage(message);
        public void SendIngameError(string code, string message = null, params object[] langparams) => State.OnMessage("Error: " + (message ?? Vintagestory.API.Config.Lang.Get("ingameerror-" + code, langparams)));
        public void SetModData<T>(string key, T data) => State.ModData[key] = Vintagestory.API.Util.SerializerUtil.Serialize(data);
        public T GetModData<T>(string key, T defaultValue = default) => State.ModData.TryGetValue(key, out var d) ? Vintagestory.API.Util.SerializerUtil.Deserialize<T>(d) : defaultValue;
        /// <summary>
        /// Fixed at 1 here, unlike the game, where each connected client has its own id.
        /// </summary>
        public int ClientId => 1;
        public void SetModdata(string key, byte[] data) => State.ModData[key] = data;
        public byte[] GetModdata(string key) => State.ModData.TryGetValue(key, out var d) ? d : null;
        /// <summary>
        /// Only prints a message here; the game drops the player's connection.
        /// </summary>
        public void Disconnect(string message) => State.OnMessage("Disconnected: " + message);
        public IServerPlayerData ServerData => this;
        /// <summary>
        /// Every player is admin here, unlike the game, where roles are assigned.
        /// </summary>
        public string RoleCode => "admin";
        public EnumClientState ConnectionState => EnumClientState.Playing;
        private EntityPos spawnPosition;
        /// <summary>Where the player (re)spawns: the position set for it, else the world's default spawn.</summary>
        public virtual FuzzyEntityPos GetSpawnPosition(bool consumeSpawn)
        {
            var p = spawnPosition ?? Entity?.World?.DefaultSpawnPosition ?? new EntityPos();
            return new FuzzyEntityPos { X = p.X, Y = p.Y, Z = p.Z, Yaw = p.Yaw, Radius = 0, UsesLeft = -1 };
        }
        public virtual void SetSpawnPosition(EntityPos pos) => spawnPosition = pos?.Copy();
        /// <summary>Whether the block is within the player's picking range (plus slack) of its eyes.</summary>
        public static bool isInInteractionRangeOf(IPlayer player, IBlockAccessor blockAccessor, BlockPos blockPos, float slack)
        {
            var e = player.Entity;
            double dx = e.Pos.X + e.LocalEyePos.X - (blockPos.X + 0.5), dy = e.Pos.Y + e.LocalEyePos.Y - (blockPos.Y + 0.5), dz = e.Pos.Z + e.LocalEyePos.Z - (blockPos.Z + 0.5);
            double reach = player.WorldData.PickingRange + slack;
            return dx * dx + dy * dy + dz * dz <= reach * reach;
        }
    }
}
