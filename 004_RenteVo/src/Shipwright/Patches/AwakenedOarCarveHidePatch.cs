using HarmonyLib;
using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Render-time hide gate for awakened-oar member cells.
///
/// Patch `BlockEntityMicroBlock.OnTesselation` (the chunk-mesh path for
/// MicroBlock BEs) with a Prefix-and-skip gate that fires only when the BE
/// carries a bound `BEBehaviorDormantMultiblockMember` that is a member,
/// awakened, and whose `MultiblockId` contains the oar family keyword (so
/// unrelated awakened multiblocks are untouched).
///
/// Returning false from the prefix skips the original method's body, so the
/// cell contributes nothing to the chunk mesh while hidden.
/// </summary>
[HarmonyPatch(typeof(BlockEntityMicroBlock), "OnTesselation")]
public static class AwakenedOarCarveHidePatch
{
    /// <summary>Family-id substring used to filter awakened-multiblock members down to oar cells.</summary>
    public const string OarFamilyKeyword = "oar";

    /// <summary>
    /// True iff `be` is an awakened member cell of an oar-family multiblock.
    /// Walks the BE's bound `BEBehaviorDormantMultiblockMember`, filters on
    /// `IsMember` and `IsAwakened`, then keyword-matches `MultiblockId`
    /// against <see cref="OarFamilyKeyword"/>.
    /// </summary>
    public static bool IsAwakenedOarCell(BlockEntity be)
    {
        var member = be?.GetBehavior<BEBehaviorDormantMultiblockMember>();
        if (member == null || !member.IsMember || !member.IsAwakened) return false;
        // This is a plain substring test, so any MultiblockId that contains "oar" anywhere
        // matches, not only ids that start with it.
        return member.MultiblockId?.Contains(OarFamilyKeyword) == true;
    }

    /// <summary>
    /// Prefix: skip `OnTesselation` (return `true` to run original, `false` to
    /// skip) when the cell is an awakened-oar member.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix(BlockEntityMicroBlock __instance, ref bool __result)
    {
        if (!IsAwakenedOarCell(__instance)) return true;
        // The original method is skipped, so __result must be set here; returning true reports
        // success with no geometry added.
        __result = true;
        return false;
    }
}

/// <summary>
/// Lifecycle installer for <see cref="AwakenedOarCarveHidePatch"/>.
/// </summary>
public static class AwakenedOarCarveHideInstaller
{
    /// <summary>Harmony patch identifier.</summary>
    public const string HarmonyId = "rentevo.oarcarvehide";

    private static Harmony _harmony;

    public static void Install(ICoreClientAPI capi)
    {
        // A second Install is ignored, so the patch is never applied twice.
        if (_harmony != null) return;
        if (capi == null) return;

        _harmony = new Harmony(HarmonyId);
        _harmony.CreateClassProcessor(typeof(AwakenedOarCarveHidePatch)).Patch();
    }

    public static void Uninstall()
    {
        // Unpatches only methods under this HarmonyId, which leaves the sail patch on the same
        // OnTesselation intact.
        _harmony?.UnpatchAll(HarmonyId);
        _harmony = null;
    }
}
