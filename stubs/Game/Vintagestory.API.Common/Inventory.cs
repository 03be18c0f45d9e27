// Plain stand-in for the game's inventories and item slots.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Slots hand their changes to the inventory, which turns them into SlotModified with the
    /// slot's index. Unlike the game, a move here merges directly into the sink only when both
    /// stacks compare equal under the ignored attributes. It does not go through the collectible's
    /// own stack-merge logic.
    /// </summary>
    public class ItemSlot
    {
        protected ItemStack itemstack;
        protected InventoryBase inventory;
        public ItemSlot(InventoryBase inventory) { this.inventory = inventory; }
        public virtual ItemStack Itemstack { get => itemstack; set => itemstack = value; }
        public InventoryBase Inventory => inventory;
        public bool Empty => itemstack == null || itemstack.StackSize <= 0;
        public int StackSize => itemstack?.StackSize ?? 0;
        public virtual int MaxSlotStackSize => 999999;
        public EnumItemStorageFlags StorageType = EnumItemStorageFlags.General;
        public virtual bool CanTake() => true;
        public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) => CanHold(sourceSlot);
        public virtual bool CanHold(ItemSlot sourceSlot) => true;
        public virtual int GetRemainingSlotSpace(ItemStack forItemstack) =>
            Math.Max(0, Math.Min(MaxSlotStackSize, forItemstack?.Collectible?.MaxStackSize ?? 64) - StackSize);
        public virtual ItemStack TakeOut(int quantity)
        {
            if (itemstack == null) return null;
            if (quantity >= itemstack.StackSize) { var s = itemstack; itemstack = null; return s; }
            var split = itemstack.Clone(); split.StackSize = quantity; itemstack.StackSize -= quantity; return split;
        }
        public virtual ItemStack TakeOutWhole() => TakeOut(StackSize);
        public virtual int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity = 1)
        {
            if (Empty || !sinkSlot.CanTakeFrom(this)) return 0;
            if (sinkSlot.Empty)
            {
                int q = Math.Min(Math.Min(quantity, StackSize), sinkSlot.GetRemainingSlotSpace(itemstack));
                if (q <= 0) return 0;
                sinkSlot.Itemstack = TakeOut(q); sinkSlot.MarkDirty(); MarkDirty(); return q;
            }
            if (!sinkSlot.Itemstack.Equals(world, itemstack, Vintagestory.API.Config.GlobalConstants.IgnoredStackAttributes)) return 0;
            int m = Math.Min(quantity, sinkSlot.GetRemainingSlotSpace(itemstack));
            if (m <= 0) return 0;
            sinkSlot.Itemstack.StackSize += m; itemstack.StackSize -= m;
            if (itemstack.StackSize <= 0) itemstack = null;
            sinkSlot.MarkDirty(); MarkDirty(); return m;
        }
        public virtual int TryPutInto(ItemSlot sinkSlot, ref ItemStackMoveOperation op)
        {
            int moved = TryPutInto(op.World, sinkSlot, op.RequestedQuantity);
            op.MovedQuantity = moved; return moved;
        }
        public virtual void MarkDirty() { inventory?.DidModifyItemSlot(this); }
        public virtual void OnItemSlotModified(ItemStack sinkStack) { }
        public virtual void Set(ItemStack stack) => itemstack = stack;
        public override string ToString() => Empty ? "(empty)" : itemstack.ToString();
    }

    public delegate float CustomGetTransitionSpeedMulDelegate(EnumTransitionType transType, ItemStack stack, float mulByConfig);

    public class ItemSlotSurvival : ItemSlot { public ItemSlotSurvival(InventoryBase inv) : base(inv) { } }

    public class ItemStackMoveOperation
    {
        public IWorldAccessor World;
        public int RequestedQuantity;
        public int MovedQuantity;
        public bool ShiftDown;
        public EnumMouseButton MouseButton;
        public EnumMergePriority CurrentPriority;
        public IPlayer ActingPlayer;
        public ItemStackMoveOperation(IWorldAccessor world, EnumMouseButton mouseButton, int modifiers, EnumMergePriority currentPriority, int requestedQuantity = 0)
        { World = world; MouseButton = mouseButton; CurrentPriority = currentPriority; RequestedQuantity = requestedQuantity; }
    }

    public interface IInventory : IEnumerable<ItemSlot>
    {
        string InventoryID { get; }
        int Count { get; }
        ItemSlot this[int slotId] { get; set; }
        bool Empty { get; }
        void Open(IPlayer player);
        object Close(IPlayer player);
    }

    public abstract class InventoryBase : IInventory
    {
        public ICoreAPI Api;
        public Vintagestory.API.MathTools.BlockPos Pos;
        public string className, instanceID;
        public event Action<int> SlotModified;
        public virtual object ActivateSlot(int slotId, ItemSlot sourceSlot, ref ItemStackMoveOperation op) => sourceSlot.TryPutInto(this[slotId], ref op);
        /// <summary>
        /// Always false here and nothing moves, unlike the game, where this moves stacks between
        /// the named inventories' slots.
        /// </summary>
        public virtual bool TryMoveItemStack(IPlayer player, string[] invIds, int[] slotIds, ref ItemStackMoveOperation op) => false;
        /// <summary>
        /// Swaps the two stacks with no check and returns null; the game first checks that each
        /// slot can hold the other's stack.
        /// </summary>
        public virtual object TryFlipItems(int targetSlotId, ItemSlot itemSlot) { var s = this[targetSlotId]; (s.Itemstack, itemSlot.Itemstack) = (itemSlot.Itemstack, s.Itemstack); return null; }
        protected InventoryBase(string inventoryID, ICoreAPI api)
        {
            var p = inventoryID?.Split('/', 2);
            className = p?[0]; instanceID = p != null && p.Length > 1 ? p[1] : null; Api = api;
        }
        protected InventoryBase(string className, string instanceID, ICoreAPI api) { this.className = className; this.instanceID = instanceID; Api = api; }
        public virtual string InventoryID => className + "/" + instanceID;
        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; set; }
        public virtual bool Empty => this.All(s => s.Empty);
        public virtual void LateInitialize(string inventoryID, ICoreAPI api)
        {
            var p = inventoryID.Split('/', 2); className = p[0]; instanceID = p.Length > 1 ? p[1] : null; Api = api;
        }
        public virtual void DidModifyItemSlot(ItemSlot slot, ItemStack extractedStack = null)
        {
            int i = IndexOf(slot); if (i >= 0) SlotModified?.Invoke(i);
        }
        public int GetSlotId(ItemSlot slot) => IndexOf(slot);
        int IndexOf(ItemSlot slot) { for (int i = 0; i < Count; i++) if (this[i] == slot) return i; return -1; }
        public virtual void MarkSlotDirty(int slotId) => SlotModified?.Invoke(slotId);
        public IEnumerator<ItemSlot> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public virtual void FromTreeAttributes(ITreeAttribute tree)
        {
            var slots = tree.GetTreeAttribute("slots");
            for (int i = 0; i < Count; i++)
            {
                var s = slots?.GetItemstack("" + i);
                if (s != null && Api != null) s.ResolveBlockOrItem(Api.World);
                this[i].Itemstack = s?.Clone();
            }
        }
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("qslots", Count);
            var slots = tree.GetOrAddTreeAttribute("slots");
            for (int i = 0; i < Count; i++) if (!this[i].Empty) slots.SetItemstack("" + i, this[i].Itemstack.Clone());
        }
        public virtual void DiscardAll() { foreach (var s in this) s.Itemstack = null; }
        /// <summary>
        /// maxStackSize is ignored, and slots are cleared without MarkDirty, so SlotModified does
        /// not fire; the game splits drops into stacks of maxStackSize when it is above zero.
        /// </summary>
        public virtual void DropAll(Vintagestory.API.MathTools.Vec3d pos, int maxStackSize = 0)
        {
            foreach (var s in this) { if (!s.Empty) Api.World.SpawnItemEntity(s.Itemstack, pos); s.Itemstack = null; }
        }
        public event CustomGetTransitionSpeedMulDelegate OnAcquireTransitionSpeed;
        public virtual float GetTransitionSpeedMul(EnumTransitionType transType, ItemStack stack) => OnAcquireTransitionSpeed?.Invoke(transType, stack, 1) ?? 1;
        /// <summary>
        /// Open and Close do nothing here; the game keeps track of which players have the inventory
        /// open.
        /// </summary>
        public virtual void Open(IPlayer player) { }
        public virtual object Close(IPlayer player) => null;
        public virtual ItemSlot GetBestSuitedSlot(ItemSlot sourceSlot, ItemStackMoveOperation op = null, List<ItemSlot> skipSlots = null) =>
            this.FirstOrDefault(s => s.Empty ? s.CanHold(sourceSlot) : s.Itemstack.Equals(Api?.World, sourceSlot.Itemstack, Vintagestory.API.Config.GlobalConstants.IgnoredStackAttributes) && s.GetRemainingSlotSpace(sourceSlot.Itemstack) > 0);
    }

    public class InventoryGeneric : InventoryBase
    {
        protected ItemSlot[] slots;
        public InventoryGeneric(int quantitySlots, string className, string instanceId, ICoreAPI api, Func<int, InventoryGeneric, ItemSlot> onNewSlot = null) : base(className, instanceId, api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = onNewSlot?.Invoke(i, this) ?? new ItemSlot(this);
        }
        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api, Func<int, InventoryGeneric, ItemSlot> onNewSlot = null) : base(invId, api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = onNewSlot?.Invoke(i, this) ?? new ItemSlot(this);
        }
        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] { get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null; set => slots[slotId] = value; }
    }
}
