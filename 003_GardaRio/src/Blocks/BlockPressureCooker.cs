/*
 * Implements a pressure cooker block that can be lit with an igniter, opens its dialog on use,
 * shows a ring of fire particles while lit and gives heat to nearby receivers. Each behavior reads
 * state from the BlockEntityPressureCooker at the position, mainly its first inventory slot and
 * its IsLit flag. Ignition runs through OnTryIgniteBlock until it returns IgniteNow, after which
 * OnTryIgniteBlockOver calls IgniteFuel. On the client, OnLoaded builds the ring particles once
 * from the lit firepit's particles, and the particle ticks spawn them only while the cooker is
 * lit.
 */
using GardaRio.BlockEntities;
using GardaRio.Gui;
using GardaRio.Networking;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GardaRio.Blocks
{
    public class BlockPressureCooker : Block, IIgnitable, IHeatSource
    {
        /// <summary>
        /// Client-only template source, looked up in OnLoaded; it stays null on the server.
        /// </summary>
        private Block firepitLitBlock;
        /// <summary>
        /// Holds four clones per firepit particle, stored at baseIndex * 4 + segment; null or empty
        /// turns particle ticks off.
        /// </summary>
        private AdvancedParticleProperties[] ringParticles;

        #region Interaction & GUI

        private static bool IsGuiAlreadyOpen(ICoreClientAPI capi)
        {
            return GuiDialogGardaRioBase.IsGuiOpen<GuiDialogPressureCooker>(capi);
        }

        /// <summary>
        /// Returns NotIgnitable without a cooker entity, and NotIgnitablePreventDefault when slot 0
        /// is empty or it is already lit; otherwise Ignitable until more than 3 seconds have
        /// passed, so 3.0 is still Ignitable and 3.01 ignites.
        /// </summary>
        public EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting)
        {
            BlockEntityPressureCooker bec = api.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityPressureCooker;
            if (bec == null) return EnumIgniteState.NotIgnitable;
            if (bec.Inventory[0].Empty) return EnumIgniteState.NotIgnitablePreventDefault;
            if (bec.IsLit) return EnumIgniteState.NotIgnitablePreventDefault;
            if (secondsIgniting > 3) return EnumIgniteState.IgniteNow;
            return EnumIgniteState.Ignitable;
        }

        /// <summary>
        /// Sets PreventDefault even when no cooker entity is found.
        /// </summary>
        public void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling)
        {
            BlockEntityPressureCooker bec = api.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityPressureCooker;
            if (bec != null) bec.IgniteFuel();
            handling = EnumHandling.PreventDefault;
        }

        /// <summary>
        /// The cooker never lights held stacks.
        /// </summary>
        public EnumIgniteState OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting)
        {
            return EnumIgniteState.NotIgnitable;
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (byPlayer == null || blockSel == null) return false;

            BlockEntityPressureCooker bec = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityPressureCooker;
            if (bec == null) return false;

            ItemStack handStack = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack;
            // A held igniter on an ignitable cooker returns false so the igniting interaction runs
            // instead of the dialog; with an empty slot or a lit cooker the dialog opens.
            if (handStack?.Block != null
                && handStack.Block.HasBehavior<BlockBehaviorCanIgnite>(false)
                && OnTryIgniteBlock(byPlayer.Entity, blockSel.Position, 0f) == EnumIgniteState.Ignitable)
            {
                return false;
            }

            // The server only reports the interaction as handled; the client opens the dialog.
            if (world.Api.Side == EnumAppSide.Server) return true;

            if (world.Api is ICoreClientAPI capi)
            {
                // Stops a second dialog and a duplicate open packet.
                if (IsGuiAlreadyOpen(capi)) return true;

                // Tells the server which cooker is opened; if the channel is null the packet is
                // skipped but the dialog still opens.
                ModSystemCannedGoodsNetworking.ClientChannel?.SendPacket(new PressureCookerGuiPacket
                {
                    X = blockSel.Position.X,
                    Y = blockSel.Position.Y,
                    Z = blockSel.Position.Z,
                    Open = true
                });

                new GuiDialogPressureCooker(Lang.Get("Pressure Cooker"), bec.Inventory, blockSel.Position, capi).TryOpen();
            }

            return true;
        }

        #endregion

        #region Particles

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);

            if (api.Side != EnumAppSide.Client) return;

            firepitLitBlock = api.World.GetBlock(new AssetLocation("firepit-lit"));
            if (firepitLitBlock?.ParticleProperties == null || firepitLitBlock.ParticleProperties.Length == 0) return;

            // Four thin boxes in block-local space, one along each side, reaching 0.04 past the
            // edge and spanning 0.18 to 0.82 along it.
            Cuboidf[] ringSegments = new[]
            {
                new Cuboidf(-0.04f, 0f, 0.18f, 0.10f, 0.35f, 0.82f),
                new Cuboidf(0.90f, 0f, 0.18f, 1.04f, 0.35f, 0.82f),
                new Cuboidf(0.18f, 0f, -0.04f, 0.82f, 0.35f, 0.10f),
                new Cuboidf(0.18f, 0f, 0.90f, 0.82f, 0.35f, 1.04f)
            };

            ringParticles = new AdvancedParticleProperties[firepitLitBlock.ParticleProperties.Length * 4];
            for (int baseIndex = 0; baseIndex < firepitLitBlock.ParticleProperties.Length; baseIndex++)
            {
                for (int segment = 0; segment < 4; segment++)
                {
                    AdvancedParticleProperties particle = firepitLitBlock.ParticleProperties[baseIndex].Clone();
                    Cuboidf cuboid = ringSegments[segment];

                    // Centers each axis on its segment with half its size as spread; the first box
                    // gives X 0.03 ± 0.07 and Z 0.5 ± 0.32.
                    particle.PosOffset[0].avg = cuboid.MidX;
                    particle.PosOffset[0].var = cuboid.Width / 2f;
                    // Height is fixed near the base at 0.07 ± 0.04, whatever the box height.
                    particle.PosOffset[1].avg = 0.07f;
                    particle.PosOffset[1].var = 0.04f;
                    particle.PosOffset[2].avg = cuboid.MidZ;
                    particle.PosOffset[2].var = cuboid.Length / 2f;
                    // Divided by four so the four segments together emit about the template's
                    // amount.
                    particle.Quantity.avg /= 4f;
                    particle.Quantity.var /= 4f;

                    ringParticles[baseIndex * 4 + segment] = particle;
                }
            }
        }

        public override bool ShouldReceiveClientParticleTicks(IWorldAccessor world, IPlayer player, BlockPos pos, out bool isWindAffected)
        {
            isWindAffected = true;

            if (ringParticles == null || ringParticles.Length == 0) return false;

            BlockEntityPressureCooker bec = world.BlockAccessor.GetBlockEntity(pos) as BlockEntityPressureCooker;
            if (bec == null) return false;

            return bec.IsLit;
        }

        /// <summary>
        /// Checks IsLit again on each tick because the cooker can go out between ticks.
        /// </summary>
        public override void OnAsyncClientParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking)
        {
            if (ringParticles == null || ringParticles.Length == 0) return;

            BlockEntityPressureCooker bec = manager.BlockAccess.GetBlockEntity(pos) as BlockEntityPressureCooker;
            if (bec == null || !bec.IsLit) return;

            for (int i = 0; i < ringParticles.Length; i++)
            {
                // The shared instances are changed in place, so basePos must be reset to this
                // block before each spawn.
                AdvancedParticleProperties particle = ringParticles[i];
                particle.WindAffectednesAtPos = windAffectednessAtPos;
                particle.basePos.X = pos.X;
                particle.basePos.Y = pos.InternalY;
                particle.basePos.Z = pos.Z;
                manager.Spawn(particle);
            }
        }

        #endregion

        #region Heat Source

        /// <summary>
        /// Gives 10 while lit and 0 otherwise, whatever the receiver position.
        /// </summary>
        float IHeatSource.GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos)
        {
            BlockEntityPressureCooker cooker = api.World.BlockAccessor.GetBlockEntity(heatSourcePos) as BlockEntityPressureCooker;
            if (cooker == null || !cooker.IsLit) return 0;
            return 10f;
        }

        #endregion
    }
}
