/*
 * Re-aims blocks placed inside mini-dimension cells so that their mesh or rotation follows the
 * ship-local angle of the hit point, not the world-space angle. Each nested class is a Harmony
 * postfix on one block's `DoPlaceBlock` (or on the door behaviour's `getRotateYRad`) and runs only
 * after a successful placement. Most of them pass a setter and a step size to the shared
 * `ApplyHitQuadrantMeshAngle`. The animal trap, crate and door cases work out their own rounding.
 * `ShipInlinePlacementPatchInstaller` applies the whole list under separate server and client
 * Harmony ids so that each side can be removed on its own.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Patches;

public static class ShipInlinePlacementPatches
{
    /// <summary>
    /// Positions whose sub-dimension id is below this value are left to vanilla placement; only ids
    /// at or above it get the ship-local angle.
    /// </summary>
    private const int MiniDimSubIdThreshold = 1000000;

    /// <summary>
    /// Shared body of the simple postfixes: after null and cell checks, it looks up the placed
    /// block entity of type `TBe`, rounds the ship-local hit angle to the nearest multiple of
    /// `rotInterval`, writes it through `setAngle` and marks the entity dirty.
    /// </summary>
    private static void ApplyHitQuadrantMeshAngle<TBe>(IWorldAccessor world, BlockSelection blockSel, Action<TBe, float> setAngle, float rotInterval) where TBe : BlockEntity
    {
        // A missing world, position or hit position means there is no angle to derive, so vanilla
        // rotation is kept.
        if (world == null || blockSel?.Position == null || blockSel.HitPosition == null) return;
        if (Dimensions.SubDimensionIdForPos(blockSel.Position.X, blockSel.Position.Z) < MiniDimSubIdThreshold) return;
        // If the block entity is absent or of another type, the `as` cast yields null and nothing
        // is changed.
        TBe be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as TBe;
        if (be == null) return;
        float shipLocalRad = MiniDimCoords.HitPositionToShipLocalAngle(blockSel.HitPosition);
        // Example with `rotInterval` = π/8 (about 0.3927): a ship-local angle of 0.5 rad gives
        // 0.5/0.3927 ≈ 1.27, which rounds to 1 and yields 0.3927. `Math.Round` uses banker's
        // rounding, so an exact half step goes to the even multiple.
        float quantized = (float) Math.Round((double) (shipLocalRad / rotInterval)) * rotInterval;
        setAngle(be, quantized);
        // `redrawOnClient: true` makes clients rebuild the mesh with the new angle rather than
        // keep the one set during vanilla placement.
        be.MarkDirty(redrawOnClient: true);
    }

    [HarmonyPatch(typeof(BlockAnvil), "DoPlaceBlock")]
    public static class BlockAnvilPatch
    {
        [HarmonyPostfix]
        public static void Postfix(IWorldAccessor world, BlockSelection blockSel, bool __result)
        {
            // `__result` is the original `DoPlaceBlock` return value, so a failed placement is
            // left untouched.
            if (!__result) return;
            ApplyHitQuadrantMeshAngle<BlockEntityAnvil>(world, blockSel, (be, rad) => be.MeshAngle = rad, GameMath.PIHALF / 4f);
        }
    }

    [HarmonyPatch(typeof(BlockForge), "DoPlaceBlock")]
    public static class BlockForgePatch
    {
        [HarmonyPostfix]
        public static void Postfix(IWorldAccessor world, BlockSelection blockSel, bool __result)
        {
            if (!__result) return;
            // The forge uses quarter-turn steps (π/2), while the anvil, bucket and similar blocks
            // use π/8 steps.
            ApplyHitQuadrantMeshAngle<BlockEntityForge>(world, blockSel, (be, rad) => be.MeshAngleRad = rad, GameMath.PIHALF);
        }
    }

    [HarmonyPatch(typeof(BlockToolMold), "DoPlaceBlock")]
    public static class BlockToolMoldPatch
    {
        [HarmonyPostfix]
        public static void Postfix(IWorldAccessor world, BlockSelection blockSel, bool __result)
        {
            if (!__result) return;
            ApplyHitQuadrantMeshAngle<BlockEntityToolMold>(world, blockSel, (be, rad) => be.MeshAngle = rad, GameMath.PIHALF);
        }
    }

    [HarmonyPatch(typeof(BlockIngotMold), "DoPlaceBlock")]
    public static class BlockIngotMoldPatch
    {
        [HarmonyPostfix]
        public static void Postfix(IWorldAccessor world, BlockSelection blockSel, bool __result)
        {
            if (!__result) return;
            ApplyHitQuadrantMeshAngle<BlockEntityIngotMold>(world, blockSel, (be, rad) => be.MeshAngle = rad, GameMath.PIHALF);
        }
    }

    [HarmonyPatch(typeof(BlockBucket), "DoPlaceBlock")]
    public static class BlockBucketPatch
    {
        [HarmonyPostfix]
        public static void Postfix(IWorldAccessor world, BlockSelection blockSel, bool __result)
        {
            if (!__result) return;
            ApplyHitQuadrantMeshAngle<BlockEntityBucket>(world, blockSel, (be, rad) => be.MeshAngle = rad, GameMath.PIHALF / 4f);
        }
    }

    [HarmonyPatch(typeof(BlockLantern), "DoPlaceBlock")]
    public static class BlockLanternPatch
    {
        [HarmonyPostfix]
        public static void Postfix(IWorldAccessor world, BlockSelection blockSel, bool __result)
        {
            if (!__result) return;
            ApplyHitQuadrantMeshAngle<BELantern>(world, blockSel, (be, rad) => be.MeshAngle = rad, GameMath.PIHALF / 4f);
        }
    }

    [HarmonyPatch(typeof(BlockPlantContainer), "DoPlaceBlock")]
    public static class BlockPlantContainerPatch
    {
        [HarmonyPostfix]
        public static void Postfix(IWorldAccessor world, BlockSelection blockSel, bool __result)
        {
            if (!__result) return;
            ApplyHitQuadrantMeshAngle<BlockEntityPlantContainer>(world, blockSel, (be, rad) => be.MeshAngle = rad, GameMath.PIHALF / 4f);
        }
    }

    [HarmonyPatch(typeof(BlockWateringCan), "DoPlaceBlock")]
    public static class BlockWateringCanPatch
    {
        [HarmonyPostfix]
        public static void Postfix(IWorldAccessor world, BlockSelection blockSel, bool __result)
        {
            if (!__result) return;
            ApplyHitQuadrantMeshAngle<BlockEntityWateringCan>(world, blockSel, (be, rad) => be.MeshAngle = rad, GameMath.PIHALF / 4f);
        }
    }

    [HarmonyPatch(typeof(BlockCheeseCurdsBundle), "DoPlaceBlock")]
    public static class BlockCheeseCurdsBundlePatch
    {
        [HarmonyPostfix]
        public static void Postfix(IWorldAccessor world, BlockSelection blockSel, bool __result)
        {
            if (!__result) return;
            ApplyHitQuadrantMeshAngle<BECheeseCurdsBundle>(world, blockSel, (be, rad) => be.MeshAngle = rad, GameMath.PIHALF / 4f);
        }
    }

    [HarmonyPatch(typeof(BlockAnimalTrap), "DoPlaceBlock")]
    public static class BlockAnimalTrapPatch
    {
        /// <summary>
        /// Looks up the trap block's private `rotInterval` field once; it may be null if the field
        /// does not exist, and then the default step is used.
        /// </summary>
        private static readonly FieldInfo RotIntervalField =
            AccessTools.Field(typeof(BlockAnimalTrap), "rotInterval");

        [HarmonyPostfix]
        public static void Postfix(BlockAnimalTrap __instance, IWorldAccessor world, BlockSelection blockSel, bool __result)
        {
            if (!__result) return;
            if (world == null || blockSel?.Position == null || blockSel.HitPosition == null) return;
            if (Dimensions.SubDimensionIdForPos(blockSel.Position.X, blockSel.Position.Z) < MiniDimSubIdThreshold) return;
            try
            {
                BlockEntityAnimalTrap be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityAnimalTrap;
                if (be == null) return;
                float rotInterval = GameMath.PIHALF / 4f;
                if (RotIntervalField != null)
                {
                    // Unboxing to `float` throws if the field holds another type; the empty catch
                    // then keeps the π/8 default.
                    try { rotInterval = (float) (RotIntervalField.GetValue(__instance) ?? rotInterval); } catch { }
                }
                float shipLocalRad = MiniDimCoords.HitPositionToShipLocalAngle(blockSel.HitPosition);
                float quantized = (float) Math.Round((double) (shipLocalRad / rotInterval)) * rotInterval;
                // The trap entity stores its yaw in degrees, so the rounded radians are converted;
                // for example, one π/8 step becomes 22.5.
                be.RotationYDeg = quantized * GameMath.RAD2DEG;
                be.MarkDirty(redrawOnClient: true);
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(BlockCrate), "DoPlaceBlock")]
    public static class BlockCratePatch
    {
        [HarmonyPostfix]
        public static void Postfix(BlockCrate __instance, IWorldAccessor world, BlockSelection blockSel, bool __result)
        {
            if (!__result) return;
            if (world == null || blockSel?.Position == null || blockSel.HitPosition == null) return;
            if (Dimensions.SubDimensionIdForPos(blockSel.Position.X, blockSel.Position.Z) < MiniDimSubIdThreshold) return;
            try
            {
                BlockEntityCrate be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityCrate;
                if (be == null) return;
                float shipLocalAngle = MiniDimCoords.HitPositionToShipLocalAngle(blockSel.HitPosition);
                string type = be.type;
                // The rotation mode comes from the crate block's per-type properties and falls
                // back to "22.5deg" when the properties or the entry for this type are missing.
                // Any other mode hits the `else return` below, leaving the vanilla angle and
                // skipping `MarkDirty`.
                string interval = __instance.Props?[type]?.RotatatableInterval ?? "22.5deg";
                if (interval == "22.5degnot45deg")
                {
                    // This mode snaps to the nearest quarter turn, then shifts by one π/8 step if
                    // the hit is at least π/8 away from it, so the result is never a 45° diagonal.
                    float stepped = (float) Math.Round((double) (shipLocalAngle / GameMath.PIHALF)) * GameMath.PIHALF;
                    float deviation = GameMath.PIHALF / 4f;
                    // Example: 0.3 rad rounds to stepped 0 and is within 0.3927, so 0 is kept; 0.7
                    // rad also rounds to stepped 0 but is off by 0.7, so the result is 0 + 0.3927
                    // × sign(+) = 0.3927.
                    if (Math.Abs(shipLocalAngle - stepped) < deviation) be.MeshAngle = stepped;
                    else be.MeshAngle = stepped + (GameMath.PIHALF / 4f) * Math.Sign(shipLocalAngle - stepped);
                }
                else if (interval == "22.5deg")
                {
                    float interval225 = GameMath.PIHALF / 4f;
                    be.MeshAngle = (float) Math.Round((double) (shipLocalAngle / interval225)) * interval225;
                }
                else return;
                // Reached only by the two handled modes.
                be.MarkDirty(redrawOnClient: true);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Overrides the door behaviour's computed Y rotation on mini-dimension cells with the
    /// ship-local hit angle rounded to a quarter turn. Any exception leaves the vanilla value in
    /// `__result`.
    /// </summary>
    [HarmonyPatch(typeof(BEBehaviorDoor), "getRotateYRad")]
    public static class BEBehaviorDoorRotateYPatch
    {
        [HarmonyPostfix]
        public static void Postfix(IPlayer byPlayer, BlockSelection blockSel, ref float __result)
        {
            if (blockSel?.Position == null || blockSel.HitPosition == null) return;
            if (Dimensions.SubDimensionIdForPos(blockSel.Position.X, blockSel.Position.Z) < MiniDimSubIdThreshold) return;
            try
            {
                float shipLocalAngle = MiniDimCoords.HitPositionToShipLocalAngle(blockSel.HitPosition);
                float interval = GameMath.PIHALF;
                // Example: a ship-local angle of 2.0 rad gives 2.0/1.5708 ≈ 1.27, which rounds to
                // 1 and yields π/2.
                __result = (float) Math.Round((double) (shipLocalAngle / interval)) * interval;
            }
            catch (Exception) { }
        }
    }
}

/// <summary>
/// Installs and removes every placement patch as a group, with one Harmony instance per side.
/// </summary>
public static class ShipInlinePlacementPatchInstaller
{
    /// <summary>
    /// Suffixed with ".server" or ".client", so each side owns its patches under a distinct id.
    /// </summary>
    private const string HarmonyId = "rentevo.shipwright.inlineplacement";
    private static Harmony serverHarmony;
    private static Harmony clientHarmony;

    /// <summary>
    /// Every patch class must be listed here; a class left out is never applied, because each entry
    /// is processed by type.
    /// </summary>
    private static readonly Type[] PatchClasses =
    {
        typeof(ShipInlinePlacementPatches.BlockAnvilPatch),
        typeof(ShipInlinePlacementPatches.BlockForgePatch),
        typeof(ShipInlinePlacementPatches.BlockToolMoldPatch),
        typeof(ShipInlinePlacementPatches.BlockIngotMoldPatch),
        typeof(ShipInlinePlacementPatches.BlockBucketPatch),
        typeof(ShipInlinePlacementPatches.BlockLanternPatch),
        typeof(ShipInlinePlacementPatches.BlockPlantContainerPatch),
        typeof(ShipInlinePlacementPatches.BlockWateringCanPatch),
        typeof(ShipInlinePlacementPatches.BlockCheeseCurdsBundlePatch),
        typeof(ShipInlinePlacementPatches.BlockAnimalTrapPatch),
        typeof(ShipInlinePlacementPatches.BlockCratePatch),
        typeof(ShipInlinePlacementPatches.BEBehaviorDoorRotateYPatch)
    };

    public static void InstallServer()
    {
        // A second install on the same side does nothing while that side's instance exists.
        if (serverHarmony != null) return;
        serverHarmony = new Harmony(HarmonyId + ".server");
        foreach (Type t in PatchClasses) serverHarmony.CreateClassProcessor(t).Patch();
    }

    public static void InstallClient()
    {
        if (clientHarmony != null) return;
        clientHarmony = new Harmony(HarmonyId + ".client");
        foreach (Type t in PatchClasses) clientHarmony.CreateClassProcessor(t).Patch();
    }

    public static void UninstallServer()
    {
        // `UnpatchAll` with the side's own id removes only patches registered under that id;
        // clearing the field then allows a later reinstall.
        serverHarmony?.UnpatchAll(HarmonyId + ".server");
        serverHarmony = null;
    }

    public static void UninstallClient()
    {
        clientHarmony?.UnpatchAll(HarmonyId + ".client");
        clientHarmony = null;
    }
}
