using HarmonyLib;
using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Dispose-time cache eviction for the
/// <see cref="ShipAnimationAnchorOnRenderFramePatch"/> offset cache.
///
/// Postfix on <see cref="AnimatableRenderer.Dispose"/> that drops the
/// matching per-renderer offset-cache entry. Pairs with the
/// <see cref="ShipAnimationAnchorOnRenderFramePatch"/> Prefix which
/// populates the cache lazily on first frame. Installed by
/// <see cref="ShipAnimationAnchorPatchInstaller"/>.
/// </summary>
[HarmonyPatch(typeof(AnimatableRenderer), nameof(AnimatableRenderer.Dispose))]
public static class ShipAnimationAnchorDisposePatch
{
    /// <summary>
    /// Without this eviction, the offset cache keeps a reference to every disposed renderer.
    /// Exceptions are swallowed so Dispose always finishes.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(AnimatableRenderer __instance)
    {
        try
        {
            ShipAnimationAnchorOnRenderFramePatch.RemoveFromOffsetCache(__instance);
        }
        catch
        {
            // Fail-soft -- a Dispose-time exception during shutdown is
            // not worth a logged stack trace.
        }
    }
}
