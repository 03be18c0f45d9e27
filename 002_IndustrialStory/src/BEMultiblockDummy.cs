/*
 * Block entity for each slot of a formed multiblock. It keeps a relative offset to the core, the
 * slot's IO role, the id of the block it replaced and a height scale, and saves all four in tree
 * attributes. MultiblockBehavior.FormMultiblock fills these through SetOffset right after it
 * places the dummy. The client then tesselates the replaced block, so the structure looks
 * unchanged. The offset is turned into CorePos on each access, and GetCore, GetCoreEntity and
 * BlowAirInto use it to reach the core, so the dummy holds no reference to the core entity.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    // ===========================================================================
    // BlockEntityMultiBlockDummy
    //
    // PURPOSE:
    // Block entity of a block that occupies a multiblock structure slot. It
    // stores the offset to its core block entity and renders the mesh of the
    // block it replaced.
    //
    // KEY FEATURES:
    // - Offset-based design: stores Vec3i offset to core, not absolute position
    // - Forwards bellows air to the core when its IO type is AirInput
    // - Remembers the replaced block id, so it can be rendered and restored
    // ===========================================================================
    public class BEMultiblockDummy : BlockEntity, IBellowsAirReceiver
    {
        /// <summary>
        /// Client-side only; null when there is nothing to draw, and then OnTesselation returns
        /// false.
        /// </summary>
        private MeshData originalMesh;

        /// <summary>
        /// Vector from this dummy to the core, the negated structure offset; e.g. a slot at
        /// core+(1,0,-2) stores (-1,0,2). The default zero makes CorePos point at the dummy itself.
        /// </summary>
        public Vec3i OffsetToCore { get; private set; } = new Vec3i(0, 0, 0);
        public EnumMultiblockIO IOType { get; private set; } = EnumMultiblockIO.None;
        public int OriginalBlockId { get; private set; } = 0;

        /// <summary>
        /// Recomputed from Pos on every read, so it stays correct wherever the entity is loaded.
        /// </summary>
        public BlockPos CorePos => Pos.AddCopy(OffsetToCore.X, OffsetToCore.Y, OffsetToCore.Z);

        // Vertical scale of the rendered mesh, so thin parts keep their proportions.
        public float HeightScale { get; private set; } = 1f;

        public void SetOffset(Vec3i offset, EnumMultiblockIO ioType = EnumMultiblockIO.None, int originalBlockId = 0, float heightScale = 1f)
        {
            OffsetToCore = offset;
            IOType = ioType;
            OriginalBlockId = originalBlockId;
            HeightScale = heightScale;
            MarkDirty(); // persists through ToTreeAttributes
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            if (api.Side == EnumAppSide.Client)
            {
                GenerateOriginalMesh();
            }
        }

        /// <summary>
        /// Returns null when no block entity is at CorePos or it does not implement
        /// IMultiblockCore.
        /// </summary>
        public IMultiblockCore GetCore()
        {
            return Api.World.BlockAccessor.GetBlockEntity(CorePos) as IMultiblockCore;
        }

        public BlockEntity GetCoreEntity()
        {
            return Api.World.BlockAccessor.GetBlockEntity(CorePos);
        }

        /// <summary>
        /// The key names here must match those read back in FromTreeAttributes.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt("offsetX", OffsetToCore.X);
            tree.SetInt("offsetY", OffsetToCore.Y);
            tree.SetInt("offsetZ", OffsetToCore.Z);
            tree.SetInt("ioType", (int)IOType);
            tree.SetInt("originalBlockId", OriginalBlockId);
            tree.SetFloat("heightScale", HeightScale);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);

            // Previous values are kept so the mesh is only rebuilt when the replaced block or the
            // scale actually changed.
            int prevBlockId = OriginalBlockId;
            float prevScale = HeightScale;

            OffsetToCore = new Vec3i(
                tree.GetInt("offsetX", 0),
                tree.GetInt("offsetY", 0),
                tree.GetInt("offsetZ", 0));
            IOType = (EnumMultiblockIO)tree.GetInt("ioType", 0);
            OriginalBlockId = tree.GetInt("originalBlockId", 0);
            HeightScale = tree.GetFloat("heightScale", 1f);

            // Api can still be null if attributes load before Initialize; Initialize then builds
            // the mesh itself.
            if (Api?.Side == EnumAppSide.Client &&
                (OriginalBlockId != prevBlockId || HeightScale != prevScale))
            {
                GenerateOriginalMesh();
            }
        }

        /// <summary>
        /// An id of 0 or an unknown id leaves no mesh, so nothing custom is drawn.
        /// </summary>
        private void GenerateOriginalMesh()
        {
            if (OriginalBlockId == 0)
            {
                originalMesh = null;
                return;
            }

            Block originalBlock = Api.World.GetBlock(OriginalBlockId);
            if (originalBlock == null)
            {
                originalMesh = null;
                return;
            }

            ICoreClientAPI capi = (ICoreClientAPI)Api;
            capi.Tesselator.TesselateBlock(originalBlock, out originalMesh);

            // Scale down the height to keep thin proportions.
            if (originalMesh != null && HeightScale < 1f)
            {
                // The pivot sits at the bottom centre, so a HeightScale of 0.5 keeps the part
                // standing on the block floor at half height.
                originalMesh.Scale(new Vec3f(0.5f, 0, 0.5f), 1f, HeightScale, 1f);
            }
        }

        /// <summary>
        /// Returning true makes the stored mesh take the place of the dummy block's own default
        /// mesh.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            if (originalMesh != null)
            {
                mesher.AddMeshData(originalMesh, 1);
                return true;
            }
            return false;
        }

        public void BlowAirInto(IWorldAccessor world, BlockPos pos, float amount, BlockFacing direction)
        {
            // IOType is tested as a flag, so any value that includes AirInput forwards air. The
            // core receives CorePos as the target position, not this dummy's position.
            if ((IOType & EnumMultiblockIO.AirInput) != 0)
            {
                (GetCoreEntity() as IBellowsAirReceiver)?.BlowAirInto(world, CorePos, amount, direction);
            }
        }
    }
}
