/*
 * Writes one container block entity into a transition-state dump. It adds a header with the type,
 * block code, position and slot count, then one line for each stack that carries a transitionstate
 * tree, showing its timestamps and the hours since its last update. Lines past
 * HoursPassedSuspiciousThreshold are flagged, and the caller gets back how many such slots there
 * were.
 */
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Commands
{
    public static partial class ShipDumpBeTransitionsCommand
    {
        /// <summary>
        /// Appends one container's header and a line per slot whose stack carries a
        /// <c>transitionstate</c> tree; returns how many slots had one.
        /// </summary>
        private static int AppendBeBlock(StringBuilder sb, BlockEntity be, BlockEntityContainer container, InventoryBase inv, double now)
        {
            sb.AppendLine($"{be.GetType().Name} ({be.Block?.Code}) @ ({be.Pos.X}, {be.Pos.Y}, {be.Pos.Z}) slots={inv.Count}");
            int withState = 0;
            for (int i = 0; i < inv.Count; i++)
            {
                ItemStack stack = inv[i]?.Itemstack;
                ITreeAttribute state = stack?.Attributes?.GetTreeAttribute("transitionstate");
                // Empty slots, null stacks and stacks with no transitionstate are skipped and not
                // counted.
                if (state == null) continue;
                withState++;
                double last = state.GetDouble("lastUpdatedTotalHours");
                // now is subtracted as is, so it must be on the same total-hours scale; e.g. now
                // 120.5 and last 100 give 20.5.
                double hoursPassed = now - last;
                string flag = hoursPassed > HoursPassedSuspiciousThreshold ? "  <-- SUSPICIOUS" : "";
                sb.AppendLine($"  slot {i}: {stack.Collectible?.Code} x{stack.StackSize}  lastUpdatedTotalHours={last:F4}  " +
                              $"createdTotalHours={state.GetDouble("createdTotalHours"):F4}  hoursPassed={hoursPassed:F4}{flag}");
            }
            return withState;
        }
    }
}
