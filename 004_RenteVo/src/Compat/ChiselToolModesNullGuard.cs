using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace RenteVo.Compat;

/// <summary>
/// Guards <see cref="ItemChisel.GetToolModes"/> against chiseled block entities whose
/// <see cref="BlockEntityMicroBlock.BlockIds"/> is still null.
///
/// Repair: a Harmony prefix that returns null tool modes when the target chisel block
/// entity has BlockIds == null; otherwise vanilla runs unchanged.
/// </summary>
[HarmonyPatch(typeof(ItemChisel), nameof(ItemChisel.GetToolModes))]
public static class ChiselToolModesNullGuardPatch
{
    /// <summary>Diagnostic — count of intercepts since assembly load.</summary>
    public static long GuardHitCount;

    /// <summary>
    /// The prefix signature binds only the parameters it needs; Harmony matches them by name.
    /// </summary>
    public static bool Prefix(
        IClientPlayer forPlayer,
        BlockSelection blockSel,
        ref SkillItem[] __result)
    {
        try
        {
            if (blockSel?.Position == null) return true;
            var world = forPlayer?.Entity?.World;
            if (world == null) return true;

            // `as` yields null for a missing entity or a different entity type, and both go to
            // vanilla.
            var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityChisel;
            if (be == null) return true; // vanilla path handles non-BE / wrong-type BE

            // Non-null BlockIds → let vanilla run normally.
            if (be.BlockIds != null) return true;

            // Null tool modes with the original skipped means the chisel offers no mode menu for
            // this block.
            __result = null;
            // Counted only when the intercept actually replaces vanilla.
            GuardHitCount++;
            return false;
        }
        catch
        {
            // Guard failure falls back to vanilla.
            return true;
        }
    }
}

/// <summary>Installs the chisel tool-modes null guard.</summary>
public static class ChiselToolModesNullGuardInstaller
{
    public const string HarmonyId = "rentevo.chiseltoolmodesnullguard";

    private static HarmonyLib.Harmony? _harmony;

    /// <summary>
    /// Client-only install, since GetToolModes is called with a client player.
    /// </summary>
    public static void Install(ICoreClientAPI capi)
    {
        // Idempotent: repeated Install calls keep a single patch.
        if (_harmony != null) return;
        _harmony = new HarmonyLib.Harmony(HarmonyId);
        _harmony.CreateClassProcessor(typeof(ChiselToolModesNullGuardPatch)).Patch();
        Util.ModLog.Debug(capi.Logger,
            "ChiselToolModesNullGuard installed (prefixes ItemChisel.GetToolModes to no-op on null-BlockIds chiseled blocks).");
    }

    /// <summary>Test seam: remove patches.</summary>
    public static void Uninstall()
    {
        _harmony?.UnpatchAll(HarmonyId);
        _harmony = null;
    }
}
