/*
 * Suppresses the hotbar's gear rendering while InWardZone is set. It does this with a prefix on
 * the game's internal HudHotbar.renderGear, which is found by reflection.
 */
using HarmonyLib;
using Vintagestory.API.Client;

namespace RenteVo.Compat;

public static class GearRenderPatch
{

    /// <summary>
    /// Read on every renderGear call; true makes the prefix skip the original, so the gear is not
    /// drawn.
    /// </summary>
    public static bool InWardZone;

    public static bool Prefix(float deltaTime)
        => !InWardZone;
}

public static class GearRenderPatchInstaller
{
    private const string HarmonyId = "rentevo.gearrenderpatch";
    private static Harmony? _harmony;

    public static void Install(ICoreClientAPI capi)
    {

        var hudHotbarType = AccessTools.TypeByName("Vintagestory.Client.NoObf.HudHotbar");
        if (hudHotbarType == null)
        {
            capi.Logger.Warning("[RenteVo] Could not find HudHotbar type for gear render patch -- gear visual lock disabled.");
            return;
        }

        // Looks up the overload that takes one float. If the type or method is missing, the lock
        // is disabled with a warning instead of failing startup.
        var target = AccessTools.Method(hudHotbarType, "renderGear", new[] { typeof(float) });
        if (target == null)
        {
            capi.Logger.Warning("[RenteVo] Could not find HudHotbar.renderGear for gear render patch -- gear visual lock disabled.");
            return;
        }

        var prefix = AccessTools.Method(typeof(GearRenderPatch), nameof(GearRenderPatch.Prefix));
        _harmony = new Harmony(HarmonyId);
        _harmony.Patch(target, prefix: new HarmonyMethod(prefix));
        capi.Logger.Notification("[RenteVo] Gear render patch installed successfully.");
    }

    public static void Uninstall()
    {
        _harmony?.UnpatchAll(HarmonyId);
        _harmony = null;
        // Resetting the flag keeps a later reinstall from starting with the gear hidden.
        GearRenderPatch.InWardZone = false;
    }
}
