/*
 * Applies the GetRenderOffsetSubBlockPostfix prefix to BlockAccessorMovable.GetRenderOffset under
 * a fixed Harmony id. The static harmony field doubles as the installed flag, so repeated Install
 * calls return early.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.Common;

namespace RenteVo.Shipwright.Patches;

public static class ShipRenderAnchorSubBlockPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.renderanchor";
    private static Harmony harmony;

    public static void Install(ICoreClientAPI capi)
    {
        if (harmony != null)
        {
            return;
        }

        harmony = new Harmony(HarmonyId);
        var processor = harmony.CreateClassProcessor(typeof(GetRenderOffsetSubBlockPostfix));
        processor.Patch();
    }

    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
