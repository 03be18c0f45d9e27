using HarmonyLib;
using Vintagestory.API.Server;
using RenteVo.Util;

namespace RenteVo.Compat;

/// <summary>
/// Installs the drifter barrier pathfinding patch once per server process.
/// </summary>
public static class DrifterBarrierInstaller
{
    /// <summary>
    /// Harmony id used by Install, and by Uninstall to remove these patches.
    /// </summary>
    public const string HarmonyId = "rentevo.drifterbarrier";

    private static HarmonyLib.Harmony? _harmony;

    public static void Install(ICoreServerAPI sapi)
    {
        // A static guard, so a second server start in the same process does not patch again.
        if (_harmony != null) return;
        _harmony = new HarmonyLib.Harmony(HarmonyId);
        _harmony.CreateClassProcessor(typeof(DrifterBarrierPatch)).Patch();
        ModLog.Debug(sapi.Logger, "Drifter barrier pathfinding patch installed.");
    }

    /// <summary>Test seam: remove patches for this seam.</summary>
    public static void Uninstall()
    {
        // Null-safe: Uninstall before Install does nothing.
        _harmony?.UnpatchAll(HarmonyId);
        _harmony = null;
    }
}
