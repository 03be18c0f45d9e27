using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>Block of an awakened oar fixture; a click seats the player in the oar anchor's seat, where
    /// forward on the beat rows.</summary>
    public class BlockFixtureOar : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
            BlockFixtureWheel.Man(world, byPlayer, blockSel, "oar", "You take the oar. Press W on the beat to row; sneak to dismount.");
    }
}
