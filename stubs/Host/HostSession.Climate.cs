// The host's lines for the climate and clothing: `climate <temperature> [worldgen temperature]
// [rainfall]` sets the climate every position reports; `wear <code> [condition]` puts clothing into
// its character slot.
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace ModsHost
{
    public partial class HostSession
    {
        void SetClimate(string[] a)
        {
            var c = Universe.Climate;
            c.Temperature = F(a[0]);
            c.WorldGenTemperature = a.Length > 1 ? F(a[1]) : c.Temperature;
            if (a.Length > 2) c.Rainfall = F(a[2]);
            Out($"Climate {c.Temperature} (worldgen {c.WorldGenTemperature}), rainfall {c.Rainfall}");
        }

        void Wear(string code, float condition)
        {
            var c = Find(Sapi.server, code);
            var wearable = c?.GetCollectibleBehavior<CollectibleBehaviorWearable>();
            if (wearable == null) { Out("Not wearable: " + code); return; }
            var stack = new ItemStack(c);
            stack.Attributes.SetFloat("condition", condition);
            var slot = PlayerState.Inventory.Character[(int)wearable.GetDressType(new DummySlot(stack))];
            slot.Itemstack = stack;
            slot.MarkDirty();
            Out($"Wearing {c.Code} at condition {condition}");
        }
    }
}
