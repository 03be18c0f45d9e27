using HarmonyLib;
using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Render-time hide gate for awakened-sail non-anchor member cells.
///
/// ## Approach (mirrors `AwakenedOarCarveHidePatch`)
///
/// Patch `BlockEntityMicroBlock.OnTesselation` (the chunk-mesh path for
/// MicroBlock BEs) with a Prefix-and-skip gate that fires only when ALL of:
///
/// 1. The BE carries a bound `BEBehaviorDormantMultiblockMember` with
///    `IsMember == true`, `IsAwakened == true`, and `IsAnchor == false`
///    (the anchor cell still renders),
/// 2. The cell's `MultiblockId` contains the sail family keyword
///    (`"sail"`), so unrelated awakened multiblocks are untouched.
///
/// Returning false from the prefix skips the original method's body, so the
/// cell contributes nothing to the chunk mesh while hidden.
/// </summary>
[HarmonyPatch(typeof(BlockEntityMicroBlock), "OnTesselation")]
public static class AwakenedSailMastHidePatch
{
    /// <summary>Family-id substring used to filter awakened-multiblock members down to sail cells.</summary>
    public const string SailFamilyKeyword = "sail";

    /// <summary>
    /// True iff `be` is a non-anchor awakened member cell of a sail-family
    /// multiblock. Walks the BE's bound `BEBehaviorDormantMultiblockMember`,
    /// filters on `IsMember` + `IsAwakened` + `!IsAnchor`, then keyword-matches
    /// `MultiblockId` against <see cref="SailFamilyKeyword"/>.
    /// </summary>
    public static bool IsHiddenSailMastCell(BlockEntity be)
    {
        var member = be?.GetBehavior<BEBehaviorDormantMultiblockMember>();
        if (member == null || !member.IsMember || !member.IsAwakened) return false;
        // The anchor is excluded so that one cell still renders for the awakened sail.
        if (member.IsAnchor) return false;
        // Substring match, so any id containing "sail" qualifies.
        return member.MultiblockId?.Contains(SailFamilyKeyword) == true;
    }

    /// <summary>
    /// Prefix: skip `OnTesselation` (return `true` to run original, `false`
    /// to skip) when the cell is an awakened-sail non-anchor member.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix(BlockEntityMicroBlock __instance, ref bool __result)
    {
        if (!IsHiddenSailMastCell(__instance)) return true;
        // __result is set to true for the same reason as in the oar patch: the skipped method
        // would otherwise report nothing.
        __result = true;
        return false;
    }
}

/// <summary>
/// Lifecycle installer for <see cref="AwakenedSailMastHidePatch"/>.
/// </summary>
public static class AwakenedSailMastHideInstaller
{
    /// <summary>Harmony patch identifier.</summary>
    public const string HarmonyId = "rentevo.sailmasthide";

    private static Harmony _harmony;

    public static void Install(ICoreClientAPI capi)
    {
        if (_harmony != null) return;
        if (capi == null) return;

        _harmony = new Harmony(HarmonyId);
        _harmony.CreateClassProcessor(typeof(AwakenedSailMastHidePatch)).Patch();
    }

    public static void Uninstall()
    {
        // Unpatches only this id, so the oar patch on the same target remains.
        _harmony?.UnpatchAll(HarmonyId);
        _harmony = null;
    }
}
