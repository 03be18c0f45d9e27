using System;
using System.Reflection;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Range-check anchor for BE-bound GUI dialogs
/// over mini-dim sub-dim coordinates. The base class
/// <c>GuiDialogGeneric.IsInRangeOfBlock</c> compares the dim-0 BE position
/// (which for chunky ships is at <c>intended + Y_story * 32 768</c>) against
/// the dim-0 player eye position (which doesn't include the ship's hull
/// translation or orientation). After the hull pose was
/// applied on the visual side, this dim-0 distance stays at its earlier
/// value (110.89 m for the locked tour-deck lectern)
/// while the on-hull visual distance has moved to ~107-111 m &mdash; close
/// enough to play, but the 4-decimal flicker (110.89 -> 111.17 -> 110.90)
/// across regenerations is the in-game symptom: dialog open on the close
/// regen where the BE position coincidentally falls inside PickingRange,
/// closes on the next 5-7 s regen, cycle continues indefinitely on mini-dim
/// screens.
///
/// <para>
/// Patch shape: Prefix-only complete replacement of
/// <c>IsInRangeOfBlock</c> (returning <c>false</c> bypasses the original).
/// All non-mini-dim Pos values fall through to the vanilla logic via
/// <see cref="Dimensions.SubDimensionIdForPos"/> &lt; 1,000,000.
/// </para>
///
/// <para>
/// Pattern is identical to <see cref="ShipCokeOvenPatches"/>: instance-method
/// patch with the explicit type list, no <c>[HarmonyArgument]</c> magic, no
/// reflection on private fields beyond the cached FieldInfo for the
/// protected <c>capi</c> field. Fail-soft falls through to vanilla on any
/// resolver error so the game doesn't crash.
/// </para>
/// </summary>
[HarmonyPatch(typeof(GuiDialogGeneric), nameof(GuiDialogGeneric.IsInRangeOfBlock))]
public static class ShipDialogRangeAnchorPatch
{
    /// <summary>
    /// Cached once; the null-forgiving mark does not stop a null result, so it is null-checked
    /// again at each use.
    /// </summary>
    private static readonly FieldInfo CapiField = AccessTools.Field(typeof(GuiDialog), "capi")!;

    [HarmonyPrefix]
    public static bool Prefix(GuiDialogGeneric __instance, BlockPos blockEntityPos, ref bool __result)
    {
        if (__instance == null || blockEntityPos == null) return true;

        ICoreClientAPI? capi = CapiField?.GetValue(__instance) as ICoreClientAPI;
        // Without a player entity there is no eye position to measure from, so vanilla decides.
        if (capi?.World?.Player?.Entity == null)
        {
            ShipEventLog.EmitGuiRangeCheckResolverBail(
                __instance.GetType().Name, blockEntityPos.X, blockEntityPos.InternalY, blockEntityPos.Z, Vec3d.Zero);
            return true;
        }

        try
        {
            int subDimId = Dimensions.SubDimensionIdForPos(blockEntityPos.X, blockEntityPos.Z);
            // Ordinary-world positions keep vanilla's range check.
            if (subDimId < 1_000_000)
            {
                return true;
            }

            if (!BlockPosShipResolver.TryGetShipForOffsetPos(capi.World, blockEntityPos, out EntityChunkyShip? ship)
                || ship?.Dimension == null)
            {
                ShipEventLog.EmitGuiRangeCheckResolverBail(
                    __instance.GetType().Name, blockEntityPos.X, blockEntityPos.InternalY, blockEntityPos.Z,
                    capi.World.Player.Entity.Pos.XYZ.Add(capi.World.Player.Entity.LocalEyePos));
                return true;
            }

            // Uses the block centre (+0.5 on each axis), mapped from ship-offset coordinates into
            // world space through the ship's dimension.
            Vec3d worldCenter = MiniDimCoords.OffsetToWorld(
                blockEntityPos.X + 0.5,
                blockEntityPos.InternalY + 0.5,
                blockEntityPos.Z + 0.5,
                ship.Dimension);

            Vec3d playerEyePos = capi.World.Player.Entity.Pos.XYZ.Add(capi.World.Player.Entity.LocalEyePos);
            double distance = worldCenter.DistanceTo(playerEyePos);
            // Example: a picking range of 4.5 allows an eye-to-centre distance up to 5.0.
            double threshold = capi.World.Player.WorldData.PickingRange + 0.5;

            __result = distance <= threshold;
            ShipEventLog.EmitGuiRangeCheck(
                __instance.GetType().Name, ship.EntityId,
                blockEntityPos.X, blockEntityPos.InternalY, blockEntityPos.Z,
                worldCenter, playerEyePos, distance, threshold, __result);
            // Skips vanilla so its raw offset-coordinate distance cannot close the dialog.
            return false;
        }
        catch (Exception)
        {
            // Logging is wrapped separately so that a failure while reporting cannot turn the
            // fallback itself into a crash.
            try
            {
                Vec3d playerEyePos = Vec3d.Zero;
                if (capi?.World?.Player?.Entity != null)
                {
                    playerEyePos = capi.World.Player.Entity.Pos.XYZ.Add(capi.World.Player.Entity.LocalEyePos);
                }
                ShipEventLog.EmitGuiRangeCheckResolverBail(
                    __instance.GetType().Name, blockEntityPos.X, blockEntityPos.InternalY, blockEntityPos.Z, playerEyePos);
            }
            catch
            {
                // Logging must never crash the caller. Fall through to vanilla.
            }
            // Any error hands the decision back to vanilla rather than forcing a result.
            return true;
        }
    }
}
