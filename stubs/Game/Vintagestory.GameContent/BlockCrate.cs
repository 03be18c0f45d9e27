// Plain stand-in for the game's block Crate (placement as a plain block).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public class BlockCrate : Block
    {
        /// <summary>Per crate type properties (from the block's attributes); an unknown type has none.</summary>
        public CrateProperties Props;
        public class CrateProperties { public Dictionary<string, CrateTypeProperties> Properties = new(); public CrateTypeProperties this[string type] => Properties.TryGetValue(type, out var p) ? p : null; }
        public class CrateTypeProperties { public string RotatatableInterval = "22.5deg"; }
        public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack) => base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
    }
}
