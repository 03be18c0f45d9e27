/*
 * Builds the six-slot canning bench inventory and the slot types that decide what may go where.
 * The constructor puts a container slot at index 0 that accepts only empty cans or empty jars,
 * then four ingredient slots sized from the larger of the configured can and jar servings, then an
 * output slot that refuses every incoming stack. Empty-container detection matches item codes in
 * the "gardario" domain: either the exact can code, or any jar path that starts with "jar-" and
 * ends with "-empty".
 */
using GardaRio.Config;
using System;
using Vintagestory.API.Common;

namespace GardaRio.Inventory
{
    public abstract class InventoryGardaRioBase : InventoryGeneric
    {
        protected InventoryGardaRioBase(int quantitySlots, string inventoryId, ICoreAPI api)
            : base(quantitySlots, inventoryId, api, null) { }
    }

    public class ItemSlotOutputOnly : ItemSlot
    {
        public ItemSlotOutputOnly(InventoryBase inventory) : base(inventory) { }
        /// <summary>
        /// Both checks return false, so no stack can be placed or merged into this slot from
        /// another slot.
        /// </summary>
        public override bool CanHold(ItemSlot sourceSlot) => false;
        public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) => false;
    }

    /// <summary>
    /// Inventory for the Canning Bench block entity.
    ///
    /// Slot layout
    ///   0      — Container input   (empty can or empty jar)
    ///   1–4    — Ingredient slots
    ///   5      — Output            (packed can or jar, player-take only)
    /// </summary>
    public class InventoryCanningBench : InventoryGardaRioBase
    {
        private static readonly AssetLocation EmptyCanCode = new AssetLocation("gardario", "can-empty");

        public InventoryCanningBench(string inventoryId, ICoreAPI api)
            : base(6, inventoryId, api)
        {
            slots[0] = new ItemSlotCanningBenchCan(this);
            // Ingredient slots get the larger of the two serving counts so one slot limit covers
            // either container; for example, with 2 servings per can and 4 per jar, every
            // ingredient slot receives 4.
            int maxContainerServings = Math.Max(
                ModSystemCannedGoodsConfig.ServingsPerCan,
                ModSystemCannedGoodsConfig.ServingsPerJar
            );
            for (int i = 1; i <= 4; i++)
                slots[i] = new ItemSlotCanningBenchIngredient(this, maxContainerServings);
            slots[5] = new ItemSlotOutputOnly(this);
        }

        private static bool IsEmptyCan(ItemSlot slot)
        {
            AssetLocation code = slot?.Itemstack?.Collectible?.Code;
            // Null propagation means a null slot, an empty slot or a missing collectible counts as
            // "not an empty can" instead of throwing.
            return code != null && code.Equals(EmptyCanCode);
        }

        private static bool IsEmptyJar(ItemSlot slot)
        {
            AssetLocation code = slot?.Itemstack?.Collectible?.Code;
            return code != null
                && code.Domain == "gardario"
                && code.Path.StartsWith("jar-")
                && code.Path.EndsWith("-empty");
        }

        internal static bool IsEmptyContainer(ItemSlot slot)
            => IsEmptyCan(slot) || IsEmptyJar(slot);
    }


    public class ItemSlotCanningBenchCan : ItemSlot
    {
        private static readonly AssetLocation EmptyCanCode = new AssetLocation("gardario", "can-empty");

        public ItemSlotCanningBenchCan(InventoryBase inventory) : base(inventory) { }

        private static bool IsEmptyCan(ItemSlot sourceSlot)
        {
            AssetLocation code = sourceSlot?.Itemstack?.Collectible?.Code;
            return code != null && code.Equals(EmptyCanCode);
        }

        private static bool IsEmptyJar(ItemSlot sourceSlot)
        {
            AssetLocation code = sourceSlot?.Itemstack?.Collectible?.Code;
            return code != null
                && code.Domain == "gardario"
                && code.Path.StartsWith("jar-")
                && code.Path.EndsWith("-empty");
        }

        /// <summary>
        /// Accepts only empty cans and empty jars, using the same code tests as
        /// InventoryCanningBench.
        /// </summary>
        public override bool CanHold(ItemSlot sourceSlot) => IsEmptyCan(sourceSlot) || IsEmptyJar(sourceSlot);
        /// <summary>
        /// Both the base merge rules and the empty-container test must pass, so a valid container
        /// that the base refuses still stays out.
        /// </summary>
        public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
            => base.CanTakeFrom(sourceSlot, priority) && CanHold(sourceSlot);
    }
}
