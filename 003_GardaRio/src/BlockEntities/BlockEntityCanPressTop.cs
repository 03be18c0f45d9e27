/*
 * Animates the top half of the canning press on the client. On setup it loads the top shell shape,
 * rotates it to match the orientation of the block below, and starts a 30 ms poll. Each poll reads
 * the bottom press's state and starts or stops the compress animation only when that value
 * changes. The bottom block entity owns the state, and this class only reads it.
 */
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GardaRio.BlockEntities
{
    public class BlockEntityCanPressTop : BlockEntity
    {
        private const string AnimCode = "compress";

        private BEBehaviorAnimatable animBehavior;
        private long clientTickId = 0;
        /// <summary>
        /// The bottom press is expected directly below; both the facing lookup and the state poll
        /// use this position.
        /// </summary>
        private BlockPos downPos;
        /// <summary>
        /// Starts at -1 so the first poll always applies whatever state the bottom press reports.
        /// </summary>
        private int clientLastState = -1;

        #region Setup

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            downPos = Pos.DownCopy(1);

            animBehavior = GetBehavior<BEBehaviorAnimatable>();

            if (api.Side != EnumAppSide.Client) return;

            var capi = api as ICoreClientAPI;
            if (capi == null) return;
            if (animBehavior?.animUtil == null) return;

            // Build the animation shape from the top shell JSON
            var loc = new AssetLocation("gardario", "shapes/block/machines/canpress/canpresstop.json");

            var asset = capi.Assets.TryGet(loc, true);
            if (asset == null) return;

            var shape = asset.ToObject<Shape>();
            if (shape == null) return;

            // Prefers the lower block's orientation, then this block's own, then north, so the
            // animated shell lines up with the base.
            var blockFacing = Api.World.BlockAccessor.GetBlock(downPos)?.Variant?["horizontalorientation"];
            if (blockFacing == null) blockFacing = Block?.Variant?["horizontalorientation"] ?? "north";

            float facingRotation = blockFacing switch
            {
                "north" => 0f,
                "east"  => 90f,
                "south" => 180f,
                "west"  => 270f,
                _       => 0f
            };

            // The animator key includes the facing, so each orientation gets its own key, e.g.
            // gardario:canpresstop-east rotated 90 degrees.
            string shapeKey = "gardario:canpresstop-" + blockFacing;
            var textureSource = capi.Tesselator.GetTextureSource(Block, 0, false);
            if (textureSource == null) return;

            animBehavior.animUtil.InitializeAnimator(shapeKey, shape, textureSource, new Vec3f(0f, facingRotation, 0f));

            // Registered only when the animator was set up; each early return above leaves the top
            // without animation or polling.
            clientTickId = RegisterGameTickListener(OnClientTick, 30);
        }

        /// <summary>
        /// Client poll: checks bottom BE pressState and starts/stops the
        /// press animation when the state changes.
        /// </summary>
        private void OnClientTick(float dt)
        {
            if (Api?.Side != EnumAppSide.Client) return;
            if (animBehavior?.animUtil == null) return;

            var bottomBE = Api.World.BlockAccessor.GetBlockEntity(downPos)
                as BlockEntityCanPress;
            if (bottomBE == null) return;

            int state = bottomBE.PressStateInt;
            // Skipping unchanged states stops the animation from being restarted every 30 ms.
            if (state == clientLastState) return;

            ApplyAnimationFromState(state);
            clientLastState = state;
        }

        private void ApplyAnimationFromState(int state)
        {
            if (animBehavior?.animUtil == null) return;

            if (state == 1) // Pressing
            {
                var meta = new AnimationMetaData()
                {
                    Animation = AnimCode,
                    Code = AnimCode,
                    AnimationSpeed = 1f
                };
                animBehavior.animUtil.StartAnimation(meta);
            }
            else if (state == 0) // Idle
            {
                animBehavior.animUtil.StopAnimation(AnimCode);
            }
            // state == 2: Holding - keep current pose
        }
        #endregion

        #region Cleanup

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            // Zero means no poll was registered, such as on the server or when setup returned
            // early.
            if (clientTickId != 0)
            {
                UnregisterGameTickListener(clientTickId);
                clientTickId = 0;
            }
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            if (clientTickId != 0)
            {
                UnregisterGameTickListener(clientTickId);
                clientTickId = 0;
            }
        }

        #endregion
    }
}
