// Plain stand-in for the game's block entities and their behaviours.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        public List<BlockEntityBehavior> Behaviors = new List<BlockEntityBehavior>();
        protected List<long> TickHandlers = new List<long>();
        protected List<long> CallbackHandlers = new List<long>();

        public virtual void CreateBehaviors(Block block, IWorldAccessor worldForResolve)
        {
            Block = block;
            foreach (var bt in block.BlockEntityBehaviors)
            {
                var type = worldForResolve.ClassRegistry.GetBlockEntityBehaviorClass(bt.Name);
                if (type == null) { worldForResolve.Logger.Warning("Block entity behavior {0} not registered", bt.Name); continue; }
                var beh = (BlockEntityBehavior)Activator.CreateInstance(type, this);
                beh.properties = bt.properties;
                Behaviors.Add(beh);
            }
        }

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            foreach (var b in Behaviors) b.Initialize(api, b.properties);
        }

        public virtual long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
            TickHandlers.Add(id); return id;
        }
        public void UnregisterAllTickListeners() { foreach (var id in TickHandlers) Api?.Event.UnregisterGameTickListener(id); TickHandlers.Clear(); }
        public virtual void UnregisterGameTickListener(long listenerId) { Api.Event.UnregisterGameTickListener(listenerId); TickHandlers.Remove(listenerId); }
        public virtual long RegisterDelayedCallback(Action<float> onDelayedCallbackTick, int millisecondInterval)
        {
            long id = Api.Event.RegisterCallback(onDelayedCallbackTick, millisecondInterval);
            CallbackHandlers.Add(id); return id;
        }
        public virtual void UnregisterDelayedCallback(long listenerId) { Api.Event.UnregisterCallback(listenerId); CallbackHandlers.Remove(listenerId); }

        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { foreach (var b in Behaviors) b.OnBlockPlaced(byItemStack); }
        public virtual void OnBlockRemoved()
        {
            foreach (var id in TickHandlers) Api?.Event.UnregisterGameTickListener(id);
            foreach (var id in CallbackHandlers) Api?.Event.UnregisterCallback(id);
            foreach (var b in Behaviors) b.OnBlockRemoved();
        }
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { foreach (var b in Behaviors) b.OnBlockBroken(byPlayer); }
        public virtual void OnBlockUnloaded()
        {
            foreach (var id in TickHandlers) Api?.Event.UnregisterGameTickListener(id);
            foreach (var id in CallbackHandlers) Api?.Event.UnregisterCallback(id);
            foreach (var b in Behaviors) b.OnBlockUnloaded();
        }
        public virtual void OnExchanged(Block block) { Block = block; }
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X); tree.SetInt("posy", Pos.InternalY); tree.SetInt("posz", Pos.Z);
            tree.SetString("blockCode", Block?.Code?.ToString());
            foreach (var b in Behaviors) b.ToTreeAttributes(tree);
        }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            // posy is the internal Y: a mini-dimension's blocks sit 32768 above the ground's per dimension.
            int y = tree.GetInt("posy");
            Pos = new BlockPos(tree.GetInt("posx"), y % 32768, tree.GetInt("posz"), y / 32768);
            foreach (var b in Behaviors) b.FromTreeAttributes(tree, worldAccessForResolve);
        }
        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { foreach (var b in Behaviors) b.GetBlockInfo(forPlayer, dsc); }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            bool r = false; foreach (var b in Behaviors) r |= b.OnTesselation(mesher, tessThreadTesselator); return r;
        }
        /// <summary>
        /// Both arguments are ignored here, so no redraw is requested. The game's MarkDirty also
        /// marks the block itself dirty for a client redraw when redrawOnClient is true, skipping
        /// skipPlayer.
        /// </summary>
        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) => Api?.World.BlockAccessor.MarkBlockEntityDirty(Pos);
        public T GetBehavior<T>() where T : class => Behaviors.FirstOrDefault(b => b is T) as T;
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { foreach (var b in Behaviors) b.OnReceivedClientPacket(fromPlayer, packetid, data); }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { foreach (var b in Behaviors) b.OnReceivedServerPacket(packetid, data); }
        public virtual void OnLoadCollectibleMappings(IWorldAccessor worldForNewMappings, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed, bool resolveImports) { }
        public virtual void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping) { }
    }

    public abstract class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public JsonObject properties;
        public ICoreAPI Api;
        protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }
        public BlockPos Pos => Blockentity.Pos;
        public Block Block => Blockentity.Block;
        public virtual void Initialize(ICoreAPI api, JsonObject properties) { Api = api; this.properties = properties; }
        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        public virtual void OnBlockRemoved() { }
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
        public virtual void OnBlockUnloaded() { }
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }
    }
}
