/*
 * Applies the attribute-declared patch in FallDamagePatch under its own Harmony id, at most once
 * until Uninstall. Uninstall removes only the patches under that id.
 */
using HarmonyLib;
using Vintagestory.API.Server;

namespace RenteVo.Compat;

public static class FallDamageInstaller
{
    private const string HarmonyId = "rentevo.falldamage";

    private static Harmony? harmony;

    public static void Install(ICoreServerAPI sapi)
    {
        if (harmony != null) return;

        harmony = new Harmony(HarmonyId);
        var processor = harmony.CreateClassProcessor(typeof(FallDamagePatch));
        processor.Patch();
    }

    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
