using System.Collections.Generic;
using RenteVo.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace RenteVo.Systems
{
    /// <summary>The ritual altar block: right-clicked on the client it opens the ritual selection dialog, showing the ritual the altar's last state named.</summary>
    public class BlockRitualAltar : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var pos = blockSel.Position;
            if (world.Api is ICoreClientAPI capi)
                new GuiDialogRitualAltar(capi, pos, RenteVoModSystem.RitualNet?.LatestByHost.GetValueOrDefault($"{pos.X},{pos.Y},{pos.Z}")?.ActiveRitualId).TryOpen();
            return true;
        }
    }

    /// <summary>The ritual altar's block entity class the start registers.</summary>
    public class BERitualAltar : BlockEntity { }
}
