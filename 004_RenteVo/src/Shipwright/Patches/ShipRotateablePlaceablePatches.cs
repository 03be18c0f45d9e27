using System;
using System.Reflection;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

// Post-block-place MeshAngleRad correction for
// BlockBehaviorRotateablePlaceable.DoPlaceBlock on mini-dim (ship deck)
// cells.
//
// After a successful placement on a ship cell, the placed block's
// IRotatablePlaceable.MeshAngleRad is recomputed from the hit position in
// ship-local terms (MiniDimCoords.HitPositionToShipLocalAngle) and snapped
// to the behavior's rotation interval, then the block entity is marked
// dirty so clients redraw it.
[HarmonyPatch(typeof(BlockBehaviorRotateablePlaceable), nameof(BlockBehaviorRotateablePlaceable.DoPlaceBlock))]
public static class ShipRotateablePlaceablePatches
{
    /// <summary>
    /// Sub-dimension ids at or above this value are ship mini-dimensions; below it the placement is
    /// left as vanilla made it.
    /// </summary>
    private const int MiniDimSubIdThreshold = 1000000;

    // The behavior's rotation interval, read via reflection. Falls back to
    // 22.5 degrees when the field is missing or unreadable.
    private static readonly FieldInfo IntervalRadField = AccessTools.Field(typeof(BlockBehaviorRotateablePlaceable), "intervalRad");

    [HarmonyPostfix]
    public static void Postfix(
        BlockBehaviorRotateablePlaceable __instance,
        IWorldAccessor world,
        IPlayer byPlayer,
        BlockSelection blockSel,
        ItemStack byItemStack,
        ref EnumHandling handling,
        bool __result)
    {
        // Runs only after a placement that succeeded; a failed placement has no block to rotate.
        if (!__result) { return; }
        if (world == null || blockSel?.Position == null || blockSel.HitPosition == null) { return; }

        try
        {
            // Restricted to mini-dim placements.
            if (Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(blockSel.Position.X, blockSel.Position.Z) < MiniDimSubIdThreshold)
            {
                return;
            }

            Block placedBlock = world.BlockAccessor.GetBlock(blockSel.Position);
            if (placedBlock == null) { return; }
            IRotatablePlaceable iRp = placedBlock.GetInterface<IRotatablePlaceable>(world, blockSel.Position);
            if (iRp == null) { return; }

            // The default is π/8 radians, i.e. 22.5°, used when the private field is absent or
            // holds null.
            float intervalRad = GameMath.PI / 8f;
            if (IntervalRadField != null)
            {
                // The field is private vanilla state; a missing or renamed field must not stop
                // placement, so read errors keep the default.
                try { intervalRad = (float)(IntervalRadField.GetValue(__instance) ?? intervalRad); }
                catch { /* fall through to const default */ }
            }

            // Override vanilla's MeshAngleRad with the ship-local angle,
            // snapped to the block's rotation interval.
            float truthfulAngle = (float)Math.Round(MiniDimCoords.HitPositionToShipLocalAngle(blockSel.HitPosition) / intervalRad) * intervalRad;
            iRp.MeshAngleRad = truthfulAngle;

            // The angle lives on the block entity; without marking it dirty, clients keep the
            // vanilla orientation.
            world.BlockAccessor.GetBlockEntity(blockSel.Position)?.MarkDirty(redrawOnClient: true);
        }
        catch (Exception)
        {
            // Best effort -- do not crash placement on a reflection miss.
        }
    }
}
