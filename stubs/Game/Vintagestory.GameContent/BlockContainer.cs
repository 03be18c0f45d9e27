// Plain stand-in for the game's container blocks: the contents live on the stack under "contents".
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public class BlockContainer : Block
    {
        public virtual ItemStack[] GetContents(IWorldAccessor world, ItemStack itemstack)
        {
            var tree = itemstack?.Attributes.GetTreeAttribute("contents");
            // Without a contents tree this stub returns an empty array; the game's container first
            // tries the stack's ucontents attribute.
            if (tree == null) return new ItemStack[0];
            var stacks = new ItemStack[tree.Count];
            foreach (var kv in tree)
            {
                if (!int.TryParse(kv.Key, out int i) || i >= stacks.Length || kv.Value is not ItemstackAttribute a || a.value == null) continue;
                stacks[i] = a.value;
                stacks[i].ResolveBlockOrItem(world);
            }
            return stacks;
        }
        /// <summary>Ticks the contents at this container's rate for contained stacks, then the container itself.</summary>
        public override TransitionState[] UpdateAndGetTransitionStates(IWorldAccessor world, ItemSlot inSlot)
        {
            var inv = new DummyInventory(api);
            inv.OnAcquireTransitionSpeed += (type, stack, mul) => GetContainingTransitionModifierContained(world, inSlot, type);
            foreach (var s in GetNonEmptyContents(world, inSlot.Itemstack)) s.Collectible.UpdateAndGetTransitionStates(world, new DummySlot(s, inv));
            return base.UpdateAndGetTransitionStates(world, inSlot);
        }
        public virtual ItemStack[] GetNonEmptyContents(IWorldAccessor world, ItemStack itemstack) => GetContents(world, itemstack).Where(s => s != null).ToArray();
        public virtual void SetContents(ItemStack containerStack, ItemStack[] stacks)
        {
            var tree = new TreeAttribute();
            for (int i = 0; i < stacks.Length; i++) tree.SetItemstack("" + i, stacks[i]);
            containerStack.Attributes["contents"] = tree;
        }
    }
}
