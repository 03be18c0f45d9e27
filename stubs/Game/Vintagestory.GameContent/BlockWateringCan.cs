// Plain stand-in for the game's watering can: a right-click with it held fills it at water or waters the block.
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
    public class BlockWateringCan : Block
    {
        public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack) => base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
        /// <summary>
        /// Only defers to Block here; the game's can fills at water or waters the aimed block.
        /// </summary>
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling)
            => base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handHandling);
        public float CapacitySeconds => Attributes?["capacitySeconds"].AsFloat(32) ?? 32;
        public void SetRemainingWateringSeconds(ItemStack stack, float seconds) => stack.Attributes.SetFloat("wateringSeconds", seconds);
    }
}
