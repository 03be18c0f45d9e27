/*
 * Hooks a prefix onto the game's internal HudHotbar.OnMouseWheel so the scroll wheel can rotate
 * idols or turn a placement dial instead of changing the hotbar slot. Install stores the client
 * API and the chisel guide on HotbarScrollInterceptPatch before patching. Uninstall removes the
 * patch and clears both.
 */
using HarmonyLib;
using Vintagestory.API.Client;

namespace RenteVo.Compat;

public static class HotbarScrollInterceptInstaller
{
    private const string HarmonyId = "rentevo.hotbarscrollintercept";
    private static Harmony? _harmony;

    public static void Install(ICoreClientAPI capi, RenteVo.Idol.IdolChiselGuideRenderer guide)
    {
        // These are set before the lookups, so the statics are filled even when the target is not
        // found; without a patch the prefix never runs.
        HotbarScrollInterceptPatch.Capi = capi;
        HotbarScrollInterceptPatch.Guide = guide;

        var hudHotbarType = AccessTools.TypeByName("Vintagestory.Client.NoObf.HudHotbar");
        if (hudHotbarType == null)
        {
            capi.Logger.Warning("[RenteVo] Could not find HudHotbar type for scrollwheel intercept -- scroll-rotate disabled.");
            return;
        }

        var target = AccessTools.Method(hudHotbarType, "OnMouseWheel", new[] { typeof(MouseWheelEventArgs) });
        if (target == null)
        {
            capi.Logger.Warning("[RenteVo] Could not find HudHotbar.OnMouseWheel for scrollwheel intercept -- scroll-rotate disabled.");
            return;
        }

        var prefix = AccessTools.Method(typeof(HotbarScrollInterceptPatch), nameof(HotbarScrollInterceptPatch.Prefix));
        _harmony = new Harmony(HarmonyId);
        _harmony.Patch(target, prefix: new HarmonyMethod(prefix));
    }

    public static void Uninstall()
    {
        _harmony?.UnpatchAll(HarmonyId);
        _harmony = null;
        HotbarScrollInterceptPatch.Capi = null;
        HotbarScrollInterceptPatch.Guide = null;
    }
}
