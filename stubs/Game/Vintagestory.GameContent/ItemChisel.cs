// Plain stand-in for the game's chisel: which blocks may be chiseled and its tool modes.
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
    public class ItemChisel : Item
    {
        /// <summary>Solid stone, wood and similar full blocks may be chiseled; liquids, air and plants may not.</summary>
        public static bool IsValidChiselingMaterial(ICoreAPI api, BlockPos pos, Block block, IPlayer player)
            => block != null && block.Id != 0 && block.BlockMaterial is not (EnumBlockMaterial.Liquid or EnumBlockMaterial.Plant or EnumBlockMaterial.Leaves or EnumBlockMaterial.Air);
        public virtual SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel) => new SkillItem[0];
    }
}
