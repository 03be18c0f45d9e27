// Plain stand-in for the game's fire-starter block behaviour: held on an ignitable block it asks
// the block each step; when the block answers IgniteNow, releasing lights it (on the server).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockBehaviorCanIgnite : BlockBehavior
    {
        public BlockBehaviorCanIgnite(Block block) : base(block) { }

        static EnumIgniteState Ask(EntityAgent byEntity, BlockSelection blockSel, float seconds) =>
            blockSel != null && byEntity.World.BlockAccessor.GetBlock(blockSel.Position) is IIgnitable ign
                ? ign.OnTryIgniteBlock(byEntity, blockSel.Position, seconds) : EnumIgniteState.NotIgnitable;

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            // Unlike the game's behaviour, which first checks that the player may use the targeted
            // block under land claims, this stub skips that check.
            if (Ask(byEntity, blockSel, 0) != EnumIgniteState.Ignitable) return;
            handHandling = EnumHandHandling.PreventDefault;
            handling = EnumHandling.PreventDefault;
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
        {
            handling = EnumHandling.PreventDefault;
            return Ask(byEntity, blockSel, secondsUsed) == EnumIgniteState.Ignitable;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
        {
            if (byEntity.World.Side != EnumAppSide.Server || Ask(byEntity, blockSel, secondsUsed) != EnumIgniteState.IgniteNow) return;
            var h = EnumHandling.PassThrough;
            ((IIgnitable)byEntity.World.BlockAccessor.GetBlock(blockSel.Position)).OnTryIgniteBlockOver(byEntity, blockSel.Position, secondsUsed, ref h);
        }
    }
}
