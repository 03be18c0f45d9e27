// Plain stand-in for the game's animated block entity behaviour; animations are only recorded.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BEBehaviorAnimatable : BlockEntityBehavior
    {
        public BlockEntityAnimationUtil animUtil;
        public BEBehaviorAnimatable(BlockEntity blockentity) : base(blockentity) { }
        public override void Initialize(ICoreAPI api, Vintagestory.API.Datastructures.JsonObject properties)
        {
            base.Initialize(api, properties);
            animUtil = new BlockEntityAnimationUtil();
        }
    }
}
