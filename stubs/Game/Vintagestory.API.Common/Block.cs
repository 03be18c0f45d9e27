// Plain stand-in for the game's blocks, block behaviours and selections.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face = BlockFacing.UP;
        public Vec3d HitPosition = new Vec3d(0.5, 0.5, 0.5);
        public int SelectionBoxIndex;
        public string SelectionBoxId;
        public bool DidOffset;
        public Block Block;
        public BlockSelection() { }
        public BlockSelection(BlockPos pos, BlockFacing face, Block block) { Position = pos; Face = face; Block = block; }
        public BlockSelection Clone() => new BlockSelection { Position = Position?.Copy(), Face = Face, HitPosition = HitPosition?.Clone(), SelectionBoxIndex = SelectionBoxIndex, Block = Block };
        public Vec3d FullPosition => new Vec3d(Position.X + HitPosition.X, Position.Y + HitPosition.Y, Position.Z + HitPosition.Z);
    }

    public class EntitySelection
    {
        public Entity Entity;
        public Vec3d Position;
        public BlockFacing Face;
        public Vec3d HitPosition;
    }

    public enum EnumBlockMaterial { Air, Soil, Gravel, Sand, Wood, Leaves, Stone, Ore, Liquid, Snow, Ice, Metal, Mantle, Plant, Glass, Ceramic, Cloth, Lava, Brick, Fire, Meta, Other }

    public class Block : CollectibleObject
    {
        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
        public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => SelectionBoxes;
        public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => GetCollisionBoxes(blockAccessor, pos);
        public virtual bool DoPartialSelection(IWorldAccessor world, BlockPos pos) => false;
        public virtual Vec4f GetSelectionColor(ICoreClientAPI capi, BlockPos pos) => new Vec4f(0, 0, 0, 0.5f);
        public string ParticlesTextureCode;
        public ColorMap ClimateColorMapResolved, SeasonColorMapResolved;
        /// <summary>
        /// This returns 0 in the stub, unlike the game, which takes the colour from the block's
        /// texture.
        /// </summary>
        public virtual int GetColorWithoutTint(ICoreClientAPI capi, BlockPos pos) => 0;
        /// <summary>
        /// This returns 0 in the stub, unlike the game, which picks a colour at random from the
        /// block's texture.
        /// </summary>
        public virtual int GetRandomColor(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, int rndIndex = -1) => 0;
        public virtual bool DisplacesLiquids(IBlockAccessor blockAccess, BlockPos pos) => false;
        public int BlockId { get => Id; set => Id = value; }
        public override EnumItemClass ItemClass => EnumItemClass.Block;
        public string EntityClass;
        public BlockEntityBehaviorType[] BlockEntityBehaviors = new BlockEntityBehaviorType[0];
        public BlockBehavior[] BlockBehaviors = new BlockBehavior[0];
        public EnumBlockMaterial BlockMaterial = EnumBlockMaterial.Stone;
        public bool IsLiquid() => BlockMaterial == EnumBlockMaterial.Liquid;
        public bool Climbable;
        public bool ForFluidsLayer;
        public virtual bool SideIsSolid(BlockPos pos, int faceIndex) => SideSolid[faceIndex];
        public virtual JsonObject GetAttributes(IBlockAccessor blockAccessor, BlockPos pos) => Attributes;
        /// <summary>The horizontal side facing the player and the vertical side the hit was nearer to.</summary>
        public static BlockFacing[] SuggestedHVOrientation(IPlayer byPlayer, BlockSelection blockSel)
        {
            var horizontal = BlockFacing.HorizontalFromAngle(byPlayer?.Entity?.Pos.Yaw ?? 0);
            var vertical = (blockSel?.HitPosition?.Y ?? 0) > 0.5 ? BlockFacing.UP : BlockFacing.DOWN;
            return new[] { horizontal, vertical };
        }
        /// <summary>Whether a block can attach to this one's face: a solid face holds it.</summary>
        public virtual bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, Cuboidi attachmentArea = null) => SideSolid[blockFace.Index];
        public bool WildCardMatch(AssetLocation[] wildcards) => wildcards != null && System.Linq.Enumerable.Any(wildcards, w => w.WildCardMatch(Code));
        /// <summary>How well a side keeps heat in (rooms): solid full blocks insulate, others leak.</summary>
        public virtual int GetRetention(BlockPos pos, BlockFacing facing, EnumRetentionType type) => SideSolid[facing.Index] ? 1 : 0;
        public virtual EnumBlockMaterial GetBlockMaterial(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => BlockMaterial;
        public string LiquidCode;
        public int LiquidLevel;
        public int Replaceable;
        /// <summary>A block of replaceable 6000 or more gives way to a block less replaceable than itself.</summary>
        public virtual bool IsReplacableBy(Block block) => Replaceable >= 6000 && block.Replaceable < Replaceable;
        public float Resistance = 1;
        /// <summary>Seconds of breaking the block at pos takes (before tool speed); -1 makes it unbreakable.</summary>
        public virtual float GetResistance(IBlockAccessor blockAccessor, BlockPos pos) => Resistance;
        public byte[] LightHsv = new byte[3];
        public BlockDropItemStack[] Drops;
        public Cuboidf[] SelectionBoxes = { Cuboidf.Default() };
        public Cuboidf[] CollisionBoxes = { Cuboidf.Default() };
        public int LightAbsorption = 99;
        public BlockSounds Sounds = new BlockSounds();
        public bool IsMissingBlock;
        public CompositeShape Shape;
        public AdvancedParticleProperties[] ParticleProperties;
        public virtual SmallBoolArray SideSolid => new SmallBoolArray(BlockMaterial == EnumBlockMaterial.Air ? 0 : SmallBoolArray.OnAllSides);
        public virtual bool AllSidesOpaque => SideSolid.All;
        public int RenderPass;
        public Dictionary<string, CompositeTexture> Textures = new Dictionary<string, CompositeTexture>();
        public virtual int GetColor(ICoreClientAPI capi, BlockPos pos) => 0;

        public virtual bool DoParticalSelection(IWorldAccessor world, BlockPos pos) => false;
        public override void OnLoaded(ICoreAPI api) { base.OnLoaded(api); foreach (var b in BlockBehaviors) b.OnLoaded(api); }
        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode) => true;
        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            foreach (var b in BlockBehaviors)
            {
                var h = EnumHandling.PassThrough;
                bool ok = b.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref h, ref failureCode);
                if (h != EnumHandling.PassThrough) return ok;
            }
            if (!CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
            return DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        }
        public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            world.BlockAccessor.SetBlock(BlockId, blockSel.Position, byItemStack);
            return true;
        }
        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
        {
            foreach (var b in BlockBehaviors) { var h = EnumHandling.PassThrough; b.OnBlockPlaced(world, blockPos, ref h); }
            if (EntityClass != null) world.BlockAccessor.SpawnBlockEntity(EntityClass, blockPos, byItemStack);
        }
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            bool preventDefault = false;
            foreach (var b in BlockBehaviors)
            {
                var h = EnumHandling.PassThrough;
                bool r = b.OnBlockInteractStart(world, byPlayer, blockSel, ref h);
                if (h != EnumHandling.PassThrough) { preventDefault = true; if (h == EnumHandling.PreventSubsequent) return r; }
                if (h == EnumHandling.PreventDefault) return r;
            }
            return preventDefault;
        }
        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            foreach (var b in BlockBehaviors) { var h = EnumHandling.PassThrough; bool r = b.OnBlockInteractStep(secondsUsed, world, byPlayer, blockSel, ref h); if (h != EnumHandling.PassThrough) return r; }
            return false;
        }
        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            foreach (var b in BlockBehaviors) { var h = EnumHandling.PassThrough; b.OnBlockInteractStop(secondsUsed, world, byPlayer, blockSel, ref h); }
        }
        public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) => true;
        /// <summary>
        /// The handling set by each behaviour is ignored, so no behaviour can stop the drops or the
        /// block's removal. Drops also spawn for a player in creative mode. The game honours both
        /// the handling and the game mode.
        /// </summary>
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            foreach (var b in BlockBehaviors) { var h = EnumHandling.PassThrough; b.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier, ref h); }
            world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
            if (world.Side == EnumAppSide.Server)
            {
                foreach (var s in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? new ItemStack[0])
                    world.SpawnItemEntity(s, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            }
            world.BlockAccessor.SetBlock(0, pos);
        }
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            if (Drops != null) return Drops.Select(d => d.GetNextItemStack(dropQuantityMultiplier)).Where(s => s != null).ToArray();
            return new[] { OnPickBlock(world, pos) };
        }
        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => new ItemStack(this);
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            foreach (var b in BlockBehaviors) { var h = EnumHandling.PassThrough; b.OnBlockRemoved(world, pos, ref h); }
            world.BlockAccessor.RemoveBlockEntity(pos);
        }
        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
        {
            foreach (var b in BlockBehaviors) { var h = EnumHandling.PassThrough; b.OnNeighbourBlockChange(world, pos, neibpos, ref h); }
        }
        public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => GetHeldItemName(OnPickBlock(world, pos));
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var sb = new StringBuilder();
            world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, sb);
            foreach (var b in BlockBehaviors) sb.Append(b.GetPlacedBlockInfo(world, pos, forPlayer));
            return sb.ToString();
        }
        /// <summary>
        /// This is empty in the stub, unlike the game, which gathers help entries from the block's
        /// behaviours.
        /// </summary>
        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) => new WorldInteraction[0];
        public virtual float GetContainingTransitionModifierContained(IWorldAccessor world, ItemSlot inSlot, EnumTransitionType transType) => 1;
        public virtual float GetContainingTransitionModifierPlaced(IWorldAccessor world, BlockPos pos, EnumTransitionType transType) => 1;
        /// <summary>
        /// This is always false in the stub, so particle properties never tick. The game returns
        /// true for a block that has particle properties.
        /// </summary>
        public virtual bool ShouldReceiveClientParticleTicks(IWorldAccessor world, IPlayer player, BlockPos pos, out bool isWindAffected) { isWindAffected = false; return false; }
        public virtual void OnAsyncClientParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking) { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
        public virtual void OnEntityCollide(IWorldAccessor world, Entity entity, BlockPos pos, BlockFacing facing, Vec3d collideSpeed, bool isImpact) { }
        public virtual T GetInterface<T>(IWorldAccessor world, BlockPos pos) where T : class => this as T ?? world.BlockAccessor.GetBlockEntity(pos) as T;
        public T GetBehavior<T>() where T : BlockBehavior => (T)BlockBehaviors.FirstOrDefault(b => b is T);
        public bool HasBlockBehavior<T>() where T : BlockBehavior => GetBehavior<T>() != null;
        public Block GetBlockOfVariant(IWorldAccessor world, string type, string value) => world.GetBlock(CodeWithVariant(type, value));
    }

    public class BlockSounds
    {
        public SoundAttributes Place;
        public AssetLocation Break, Hit, Walk, Inside, Ambient;
    }

    public class BlockDropItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public NatFloat Quantity = NatFloat.One;
        public ItemStack ResolvedItemstack;
        /// <summary>
        /// The stub has no randomness: the count is avg times mul, truncated, with a floor of 1.
        /// For example, avg 2.7 with mul 1 gives 2, and avg 0.3 gives 1. The game draws a random
        /// amount from the NatFloat and can drop nothing.
        /// </summary>
        public ItemStack GetNextItemStack(float mul = 1)
        {
            if (ResolvedItemstack == null) return null;
            var s = ResolvedItemstack.Clone(); s.StackSize = Math.Max(1, (int)(Quantity.avg * mul)); return s;
        }
    }

    public class BlockEntityBehaviorType
    {
        public string Name;
        public JsonObject properties;
    }

    public abstract class BlockBehavior : CollectibleBehavior
    {
        public Block block;
        protected BlockBehavior(Block block) : base(block) { this.block = block; }
        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode) => false;
        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ref EnumHandling handling) { }
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) { }
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier, ref EnumHandling handling) { }
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) { }
        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos, ref EnumHandling handling) { }
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) => "";
    }
}
