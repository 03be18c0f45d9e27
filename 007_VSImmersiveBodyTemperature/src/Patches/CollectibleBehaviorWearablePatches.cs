using System.Text;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace VS_ImmersiveBodyTemperature.Patches;

/// <summary>
/// Shows a wearable's cooling (see <see cref="Extensions.GetCooling"/>) below its warmth in the
/// item info. Not applied when HoD is loaded, which shows its own cooling.
/// </summary>
[HarmonyPatch(typeof(CollectibleBehaviorWearable))]
public static class CollectibleBehaviorWearablePatches
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(CollectibleBehaviorWearable.GetHeldItemInfo))]
    public static void GetHeldItemInfoPostfix(CollectibleBehaviorWearable __instance, ItemSlot inSlot, StringBuilder dsc)
    {
        float maxCooling = __instance.GetMaxCooling(inSlot);
        // Wearables without cooling show no line.
        if (maxCooling == 0) return;

        dsc.AppendLine(Lang.Get("vs_immersivebodytemperature:clothing-cooling",
            __instance.GetCooling(inSlot).ToTemperatureString(), maxCooling.ToTemperatureString()));
    }
}
