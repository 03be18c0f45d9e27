/*
 * Makes the canning pot an ignitable fuel holder, a GUI opener, a client particle emitter and a
 * heat source, and each of these reads its state from the BlockEntityCanningPot at the same
 * position. Ignition needs fuel in slot 0 and an unlit pot; once the starter has been held for
 * more than 3 seconds, OnTryIgniteBlockOver calls IgniteFuel. On the client, OnLoaded builds fire
 * particles cloned from the firepit-lit block, plus four smoke emitters. The engine sends particle
 * ticks only while the pot is lit or cooking. Fire spawns on every tick while lit and smoke on
 * every third tick while cooking. While lit, the pot reports a fixed heat strength of 10.
 */
using GardaRio.BlockEntities;
using GardaRio.Gui;
using GardaRio.Networking;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GardaRio.Blocks;

/// <summary>
/// Canning pot block: right-click opens the dedicated CanningPot GUI, fire starters ignite the fuel,
/// and while lit the pot acts as a heat source and shows fire particles; smoke rises while cooking.
/// Timing and recipe logic lives in BlockEntityCanningPot.
/// </summary>
public class BlockCanningPot : Block, IIgnitable, IHeatSource
{
    // Smoke spawn offsets for the four sides of the pot rim
    private static readonly float[] SmokeMinX = [0.03f, 0.92f, 0.25f, 0.25f];
    /// <summary>
    /// Index q selects one rim side across all the smoke arrays, and a spawn lands between Min and
    /// Min + Add. For q = 0, x runs from 0.03 to 0.08 and z from 0.25 to 0.75, a thin strip along
    /// the low-X edge.
    /// </summary>
    private static readonly float[] SmokeAddX = [0.05f, 0.05f, 0.50f, 0.50f];
    private static readonly float[] SmokeMinZ = [0.25f, 0.25f, 0.02f, 0.93f];
    private static readonly float[] SmokeAddZ = [0.50f, 0.50f,  0.05f, 0.05f];

    /// <summary>
    /// Each side's base velocity points outward from its edge. For q = 0, x velocity ranges from
    /// -0.12 to -0.08 once SmokeAddVel (0.04) is added.
    /// </summary>
    private static readonly Vec3f[] SmokeMinVel =
    [
        new(-0.12f, 0.008f, -0.01f),
        new( 0.08f, 0.008f, -0.01f),
        new(-0.01f, 0.008f, -0.12f),
        new(-0.01f, 0.008f,  0.08f)
    ];
    private static readonly Vec3f SmokeAddVel = new(0.04f, 0.012f, 0.04f);

    /// <summary>
    /// Smoke starts between 0.59 and 0.63 blocks above the block's base.
    /// </summary>
    private const float SmokeMinY  = 0.59f; // height above block bottom
    private const float SmokeAddY  = 0.04f;

    /// <summary>
    /// These fields are filled only on the client in OnLoaded and stay null on the server, which is
    /// why the tick checks for null.
    /// </summary>
    private Block? firepitLitBlock;
    private AdvancedParticleProperties[]? ringParticles;
    private SimpleParticleProperties[]?   smokeParticles;
    private Vec3d[]?                      smokePosBuffers;
    /// <summary>
    /// The counter lives on the block rather than on the entity, so ticks from every pot using this
    /// block instance advance it together.
    /// </summary>
    private int _smokeTickSkip;

    private static bool IsGuiAlreadyOpen(ICoreClientAPI capi) =>
        GuiDialogGardaRioBase.IsGuiOpen<GuiDialogCanningPot>(capi);

    #region IIgnitable

    /// <summary>
    /// Returns NotIgnitable when no pot entity exists, which leaves the default behaviour in place.
    /// </summary>
    public EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting)
    {
        if (api.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityCanningPot be)
            return EnumIgniteState.NotIgnitable;
        // An empty fuel slot 0 or an already lit pot blocks ignition and also suppresses the
        // default handling. Past that, 3.1 s of igniting returns IgniteNow, while 2 s returns
        // Ignitable.
        if (be.Inventory[0].Empty) return EnumIgniteState.NotIgnitablePreventDefault;
        if (be.IsLit) return EnumIgniteState.NotIgnitablePreventDefault;
        if (secondsIgniting > 3) return EnumIgniteState.IgniteNow;
        return EnumIgniteState.Ignitable;
    }

    /// <summary>
    /// Runs when ignition finishes; it lights the fuel and stops any default ignition behaviour.
    /// </summary>
    public void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling)
    {
        (api.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityCanningPot)?.IgniteFuel();
        handling = EnumHandling.PreventDefault;
    }

    /// <summary>
    /// The pot never ignites item stacks.
    /// </summary>
    public EnumIgniteState OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting) =>
        EnumIgniteState.NotIgnitable;

    #endregion

    #region Interaction

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (byPlayer is null || blockSel is null)
            return false;

        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityCanningPot be)
            return false;

        // Don't intercept fire starters used for ignition
        var activeStack = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack;
        // Only a held block that has BlockBehaviorCanIgnite directly, while the pot would accept
        // ignition, makes this return false so igniting can proceed. Passing 0 seconds means the
        // result can only be Ignitable, never IgniteNow. Any other held item opens the GUI.
        if (activeStack?.Block is not null &&
            activeStack.Block.HasBehavior<BlockBehaviorCanIgnite>(withInheritance: false) &&
            OnTryIgniteBlock(byPlayer.Entity, blockSel.Position, 0) == EnumIgniteState.Ignitable)
            return false;

        // Server side: nothing more to do
        if (world.Api.Side == EnumAppSide.Server)
            return true;

        // Client: open the pot GUI
        if (world.Api is ICoreClientAPI capi)
        {
            // An already open pot dialog blocks a second one.
            if (IsGuiAlreadyOpen(capi))
                return true;

            // The open packet goes to the server before the dialog opens.
            ModSystemCannedGoodsNetworking.ClientChannel?.SendPacket(
                new CanningPotGuiPacket { X = blockSel.Position.X, Y = blockSel.Position.Y, Z = blockSel.Position.Z, Open = true }
            );

            var dialog = new GuiDialogCanningPot(
                Lang.Get("gardario:canningpot-title"),
                be.Inventory,
                blockSel.Position,
                capi
            );
            dialog.TryOpen();
        }

        return true;
    }

    #endregion

    #region Particles

    /// <summary>
    /// On the client, builds the ring fire particles from the firepit-lit block's particle properties
    /// (spread over four cuboids around the pot) and sets up the smoke particles.
    /// </summary>
    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);

        // Particles are built only on the client.
        if (api.Side != EnumAppSide.Client) return;

        firepitLitBlock = api.World.GetBlock(new AssetLocation("firepit-lit"));
        // Without a firepit-lit block or its particles, the method returns before smoke setup, so
        // both ringParticles and smokeParticles stay null and the pot spawns no particles.
        if (firepitLitBlock?.ParticleProperties == null || firepitLitBlock.ParticleProperties.Length == 0) return;

        // Four cuboids around the pot for the ring quads.
        Cuboidf[] ringCuboids =
        [
            new Cuboidf(-0.04f, 0f,  0.18f, 0.10f,  0.35f, 0.82f), // left
            new Cuboidf( 0.90f, 0f,  0.18f, 1.04f,  0.35f, 0.82f), // right
            new Cuboidf( 0.18f, 0f, -0.04f, 0.82f,  0.35f, 0.10f), // top
            new Cuboidf( 0.18f, 0f,  0.90f, 0.82f,  0.35f, 1.04f)  // bottom
        ];

        // 4 ring quads × N firepit-lit particle record types
        ringParticles = new AdvancedParticleProperties[firepitLitBlock.ParticleProperties.Length * 4];

        // Each firepit record is cloned once per cuboid and stored at r * 4 + cu. With 2 records,
        // for example, there are 8 entries, and record 1 with cuboid 2 lands at index 6.
        for (int r = 0; r < firepitLitBlock.ParticleProperties.Length; r++)
        for (int cu = 0; cu < 4; cu++)
        {
            var props = firepitLitBlock.ParticleProperties[r].Clone();
            var c = ringCuboids[cu];
            // Horizontal position is centred on the cuboid with a variance of half its size. For
            // the left cuboid (x from -0.04 to 0.10), that gives avg 0.03 and var 0.07. Height
            // ignores the cuboid's Y and stays at 0.07 ± 0.04.
            props.PosOffset[0].avg = c.MidX;
            props.PosOffset[0].var = c.Width / 2f;
            props.PosOffset[1].avg = 0.07f;
            props.PosOffset[1].var = 0.04f;
            props.PosOffset[2].avg = c.MidZ;
            props.PosOffset[2].var = c.Length / 2f;
            // Quantity is quartered so that the four copies of a record together spawn about what
            // one record did.
            props.Quantity.avg /= 4f;
            props.Quantity.var /= 4f;
            ringParticles[r * 4 + cu] = props;
        }

        InitSmokeParticles();
    }

    private void InitSmokeParticles()
    {
        int count = SmokeMinX.Length; // 4 quads
        smokeParticles   = new SimpleParticleProperties[count];
        smokePosBuffers  = new Vec3d[count];

        for (int q = 0; q < count; q++)
        {
            // The same Vec3d is both the smoke spawn minimum and an entry in smokePosBuffers,
            // which the tick updates in place.
            var posBuf = new Vec3d();
            smokePosBuffers[q] = posBuf;

            // Each spawn emits exactly one light-grey, partly transparent particle per side.
            smokeParticles[q] = new SimpleParticleProperties(
                1, 1,
                ColorUtil.ColorFromRgba(210, 210, 210, 120),
                posBuf,
                new Vec3d(SmokeAddX[q], SmokeAddY, SmokeAddZ[q]),
                SmokeMinVel[q],
                SmokeAddVel
            )
            {
                ParticleModel  = EnumParticleModel.Quad,
                GravityEffect  = -0.038f,
                LifeLength     = 3.5f,
                MinSize        = 0.07f,
                MaxSize        = 0.4f,
                SelfPropelled  = true,
                WindAffected   = true,
                OpacityEvolve  = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -90),
                SizeEvolve     = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, 0.18f)
            };
        }
    }

    public override bool ShouldReceiveClientParticleTicks(
        IWorldAccessor world, IPlayer player, BlockPos pos, out bool isWindAffected)
    {
        isWindAffected = true;
        // Particle ticks are requested only while the pot is lit or cooking, and a missing entity
        // stops them.
        return world.BlockAccessor.GetBlockEntity(pos) is BlockEntityCanningPot be
            && (be.IsLit || be.ClientIsCooking);
    }

    public override void OnAsyncClientParticleTick(
        IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking)
    {
        if (manager.BlockAccess.GetBlockEntity(pos) is not BlockEntityCanningPot be) return;

        // Ring particles (lit state)
        if (be.IsLit && ringParticles is not null)
        {
            foreach (var props in ringParticles)
            {
                props.WindAffectednesAtPos = windAffectednessAtPos;
                props.basePos.X = pos.X;
                // The shared ring properties get this pot's position on every tick before
                // spawning, because one array serves every pot.
                props.basePos.Y = pos.InternalY;
                props.basePos.Z = pos.Z;
                manager.Spawn(props);
            }
        }

        // Smoke particles (cooking state) — throttled to every 3rd tick to keep smoke
        // considerably sparser than fire.
        if (be.ClientIsCooking && smokeParticles is not null && smokePosBuffers is not null)
        {
            // The first two ticks spawn no smoke; the third spawns on all four sides and resets
            // the counter.
            _smokeTickSkip++;
            if (_smokeTickSkip >= 3)
            {
                _smokeTickSkip = 0;
                for (int q = 0; q < smokeParticles.Length; q++)
                {
                    // The minimum corner is rebuilt from this pot's position and the side's
                    // offsets.
                    smokePosBuffers[q].Set(pos.X + SmokeMinX[q], pos.Y + SmokeMinY, pos.Z + SmokeMinZ[q]);

                    var props = smokeParticles[q];
                    props.WindAffectednes = windAffectednessAtPos;
                    manager.Spawn(props);
                }
            }
        }
    }

    #endregion

    #region IHeatSource

    /// <summary>
    /// Provides heat while the pot is lit so it can act as a heat source for nearby
    /// heat-receiver blocks. Returns 0 when it is not lit.
    /// </summary>
    float IHeatSource.GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos)
    {
        // A missing entity or an unlit pot gives no heat.
        if (api.World.BlockAccessor.GetBlockEntity(heatSourcePos) is not BlockEntityCanningPot { IsLit: true })
            return 0f;

        // A lit pot gives a fixed strength of 10, whatever the receiver's position.
        return 10f;
    }

    #endregion
}
