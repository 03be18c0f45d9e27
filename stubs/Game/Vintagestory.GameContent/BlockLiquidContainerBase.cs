// Plain stand-in for the game's liquid containers: a held or placed container keeps its liquid as
// the "contents" stack of its attributes; litres are counted as liquid items (itemsPerLitre, default 1).
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockLiquidContainerBase : Block, ILiquidInterface
    {
        public virtual float CapacityLitres => Attributes?["capacityLitres"].AsFloat(10) ?? 10;

        public ItemStack GetContent(ItemStack containerStack) => containerStack?.Attributes.GetItemstack("contents");

        static float ItemsPerLitre(ItemStack liquid) => liquid.Collectible.Attributes?["waterTightContainerProps"]["itemsPerLitre"].AsFloat(1) ?? 1;

        /// <summary>Moves up to desiredLitres of the liquid into the container stack; returns the items moved.</summary>
        public virtual int TryPutLiquid(ItemStack containerStack, ItemStack liquidStack, float desiredLitres)
        {
            if (liquidStack == null) return 0;
            var content = GetContent(containerStack);
            if (content != null && content.Collectible != liquidStack.Collectible) return 0;
            float perLitre = ItemsPerLitre(liquidStack);
            int room = (int)(CapacityLitres * perLitre) - (content?.StackSize ?? 0);
            int moved = Math.Min(Math.Min(room, liquidStack.StackSize), (int)(desiredLitres * perLitre));
            if (moved <= 0) return 0;
            if (content == null) { content = liquidStack.Clone(); content.StackSize = 0; }
            content.StackSize += moved;
            containerStack.Attributes.SetItemstack("contents", content);
            return moved;
        }

        /// <summary>The placed container at pos; its block entity is not modelled, so nothing moves.</summary>
        public virtual int TryPutLiquid(BlockPos pos, ItemStack liquidStack, float desiredLitres) => 0;
    }
}
