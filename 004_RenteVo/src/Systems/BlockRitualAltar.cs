using RenteVo.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace RenteVo.Systems
{
    /// <summary>The ritual altar: right-clicking it on the client opens the ritual selection dialog with the altar's current choice.</summary>
    public class BlockRitualAltar : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.Api is ICoreClientAPI capi)
                new GuiDialogRitualAltar(capi, blockSel.Position, (world.BlockAccessor.GetBlockEntity(blockSel.Position) as BERitualAltar)?.SelectedRitualId).TryOpen();
            return true;
        }
    }
}
