// Plain stand-in for the game's liquid containers. The stack's "litres" attribute holds how much of
// the liquid named by the block's "contentCode" attribute it carries (the block's "litres" attribute
// is what a fresh stack holds); a liquid put in names itself in the stack's own "contentCode".
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockLiquidContainerBase : Block, ILiquidInterface
    {
        public virtual int GetContainerSlotId(BlockPos pos) => 0;
        public static WaterTightContainableProps GetContainableProps(ItemStack stack) =>
            stack?.ItemAttributes?["waterTightContainerProps"].AsObject<WaterTightContainableProps>(null);
        public float GetCurrentLitres(ItemStack containerStack) => containerStack.Attributes.GetFloat("litres", Attributes?["litres"].AsFloat(0) ?? 0);
        public ItemStack GetContent(ItemStack containerStack)
        {
            var liquid = api?.World.GetItem(new AssetLocation(containerStack.Attributes.GetString("contentCode") ?? Attributes?["contentCode"].AsString() ?? ""));
            float litres = GetCurrentLitres(containerStack);
            if (liquid == null || litres <= 0) return null;
            return new ItemStack(liquid, (int)(litres * (GetContainableProps(new ItemStack(liquid))?.ItemsPerLitre ?? 1)));
        }
        public virtual float CapacityLitres => Attributes?["capacityLitres"].AsFloat(10) ?? 10;
        protected void splashLiquid(ItemStack stack, Vec3d pos) { }
        /// <summary>Pours the held container's liquid out (it is not placed in the world).</summary>
        public virtual bool SpillContents(ItemSlot containerSlot, EntityAgent byEntity, BlockSelection blockSel)
        {
            if (GetCurrentLitres(containerSlot.Itemstack) <= 0) return false;
            containerSlot.Itemstack.Attributes.SetFloat("litres", 0);
            containerSlot.MarkDirty();
            return true;
        }

        /// <summary>Moves up to desiredLitres of the liquid into the container stack; returns the items moved.</summary>
        public virtual int TryPutLiquid(ItemStack containerStack, ItemStack liquidStack, float desiredLitres)
        {
            if (liquidStack == null) return 0;
            var content = GetContent(containerStack);
            if (content != null && content.Collectible != liquidStack.Collectible) return 0;
            float perLitre = GetContainableProps(liquidStack)?.ItemsPerLitre ?? 1, have = GetCurrentLitres(containerStack);
            int moved = (int)(Math.Min(desiredLitres, CapacityLitres - have) * perLitre);
            moved = Math.Min(moved, liquidStack.StackSize);
            if (moved <= 0) return 0;
            containerStack.Attributes.SetString("contentCode", liquidStack.Collectible.Code.ToString());
            containerStack.Attributes.SetFloat("litres", have + moved / perLitre);
            return moved;
        }

        /// <summary>Moves up to desiredLitres of the liquid into the placed container at pos (the slot of its
        /// container block entity); returns the items moved.</summary>
        public virtual int TryPutLiquid(BlockPos pos, ItemStack liquidStack, float desiredLitres)
        {
            if (liquidStack == null || api?.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityContainer be) return 0;
            var slot = be.Inventory[GetContainerSlotId(pos)];
            if (!slot.Empty && slot.Itemstack.Collectible != liquidStack.Collectible) return 0;
            float perLitre = GetContainableProps(liquidStack)?.ItemsPerLitre ?? 1;
            int moved = Math.Min((int)Math.Round(Math.Min(desiredLitres, CapacityLitres - slot.StackSize / perLitre) * perLitre), liquidStack.StackSize);
            if (moved <= 0) return 0;
            if (slot.Empty) { slot.Itemstack = liquidStack.Clone(); slot.Itemstack.StackSize = moved; }
            else slot.Itemstack.StackSize += moved;
            slot.MarkDirty();
            be.MarkDirty(true);
            return moved;
        }

        /// <summary>Held on a placed liquid container: the server pours the held liquid into it.</summary>
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            var content = GetContent(slot.Itemstack);
            if (handling != EnumHandHandling.NotHandled || content == null) return;
            // Used on a placed container the liquid is poured into it; else a drinkable content is drunk.
            if (PourTarget(byEntity, blockSel) is not BlockLiquidContainerBase target) { if (DrinkProps(slot) != null) handling = EnumHandHandling.PreventDefault; return; }
            handling = EnumHandHandling.PreventDefault;
            if (byEntity.World.Side != EnumAppSide.Server) return;
            int moved = target.TryPutLiquid(blockSel.Position, content, GetCurrentLitres(slot.Itemstack));
            if (moved <= 0) return;
            TryTakeLiquid(slot.Itemstack, moved / (GetContainableProps(content)?.ItemsPerLitre ?? 1));
            slot.MarkDirty();
        }

        public ItemStack TryTakeLiquid(ItemStack containerStack, float desiredLitres)
        {
            var content = GetContent(containerStack);
            float litres = GetCurrentLitres(containerStack), taken = System.Math.Min(litres, desiredLitres);
            containerStack.Attributes.SetFloat("litres", litres - taken);
            return content;
        }
        /// <summary>A finished drink from the held container (the game calls it when the held use stops): on the server one
        /// litre of the content goes, and its nutrition's intoxication per litre adds to the drinker's watched "intoxication".</summary>
        protected virtual void tryEatStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity)
        {
            var props = DrinkProps(slot);
            if (props == null || secondsUsed < DrinkSeconds - 0.05f || byEntity.World.Side != EnumAppSide.Server) return;
            float litres = Math.Min(1, GetCurrentLitres(slot.Itemstack));
            TryTakeLiquid(slot.Itemstack, litres);
            var wa = byEntity.WatchedAttributes;
            wa.SetFloat("intoxication", Math.Min(1.1f, wa.GetFloat("intoxication") + props.Intoxication * litres));
            slot.MarkDirty();
        }
        const float DrinkSeconds = 1f;
        FoodNutritionProperties DrinkProps(ItemSlot slot) => slot?.Itemstack == null ? null : GetContent(slot.Itemstack)?.Collectible.NutritionProps;
        static Block PourTarget(EntityAgent byEntity, BlockSelection blockSel) => blockSel == null ? null : byEntity.World.BlockAccessor.GetBlock(blockSel.Position);
        bool Drinks(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel) => DrinkProps(slot) != null && PourTarget(byEntity, blockSel) is not BlockLiquidContainerBase;
        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) =>
            Drinks(slot, byEntity, blockSel) ? secondsUsed < DrinkSeconds : base.OnHeldInteractStep(secondsUsed, slot, byEntity, blockSel, entitySel);
        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            if (Drinks(slot, byEntity, blockSel)) tryEatStop(secondsUsed, slot, byEntity);
            else base.OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel);
        }
        public virtual bool TryFillFromBlock(ItemSlot itemslot, EntityAgent byEntity, BlockPos pos) => false;
    }
}
