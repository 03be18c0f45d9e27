/*
 * Harmony prefixes that take over the ground check of seven placement methods when the target
 * position lies in a mini-dim. Each prefix computes the sub-dimension id from the position's X and
 * Z. Below the threshold it returns true, so the game's own method runs. Otherwise it decides the
 * outcome itself: it reads the block beneath in dimension 1, sets failureCode and __result, and
 * returns false to skip the original. Six TryPlaceBlock prefixes share GroundCheckDim1, and five
 * of them also share DelegateToPlacementPipeline. The falling-behaviour prefix reads the
 * behaviour's private members by reflection. Any exception inside a prefix returns true, which
 * hands the call back to the original method.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Ground-check redirect for block placement on mini-dim hulls.
    /// For placement positions inside a mini-dim (sub-dim id at or above the threshold),
    /// the block below is read with the dimension pinned to 1 and checked with
    /// CanAttachBlockAt, instead of the original ground check.
    ///
    /// Patched classes:
    ///  - <see cref="Vintagestory.GameContent.BlockBehaviorUnstableFalling"/> — via
    ///    <see cref="BlockBehaviorUnstableFallingPatch"/>.
    ///  - <see cref="Vintagestory.GameContent.BlockToolMold"/> — clay tool mold.
    ///  - <see cref="Vintagestory.GameContent.BlockIngotMold"/> — ceramic ingot mold.
    ///  - <see cref="Vintagestory.GameContent.BlockSmeltingContainer"/> — crucible.
    ///  - <see cref="Vintagestory.GameContent.BlockCookingContainer"/> — cooking pot.
    ///  - <see cref="Vintagestory.GameContent.BlockKnappingSurface"/> — knapping surface.
    ///  - <see cref="Vintagestory.GameContent.BlockSticksLayer"/> — layered sticks.
    ///
    /// Positions outside the mini-dim range bypass the patches entirely and
    /// preserve the original method behaviour.
    /// </summary>
    public static class ShipGroundCheckPatches
    {
        /// <summary>
        /// Sub-dimension ids at or above this value are treated as mini-dim hulls. Every prefix
        /// compares with &lt;, so an id equal to this value is redirected.
        /// </summary>
        private const int MiniDimSubIdThreshold = 1000000;

        /// <summary>
        /// Checks the block under placePos with the dimension forced to 1. Air or an unloaded spot
        /// (null or id 0) counts as no ground, so placement fails.
        /// </summary>
        internal static bool GroundCheckDim1(
            IWorldAccessor world, Block placedBlock, BlockPos placePos, Cuboidi? attachmentArea = null)
        {
            // DownCopy leaves the caller's placePos untouched; only the copy is moved one block
            // down and put into dimension 1. For example, a placement at Y 50 probes Y 49 in
            // dimension 1.
            var posBelow = placePos.DownCopy();
            posBelow.SetDimension(1);
            var blockBelow = world.BlockAccessor.GetBlock(posBelow);
            // Id 0 is air, so a hull edge with nothing beneath it fails here before
            // CanAttachBlockAt is asked.
            if (blockBelow == null || blockBelow.Id == 0) return false;
            // The overload without an area is used when none is given. No caller in this class
            // passes one, so every TryPlaceBlock prefix takes that branch.
            return attachmentArea != null
                ? blockBelow.CanAttachBlockAt(world.BlockAccessor, placedBlock, posBelow, BlockFacing.UP, attachmentArea)
                : blockBelow.CanAttachBlockAt(world.BlockAccessor, placedBlock, posBelow, BlockFacing.UP);
        }

        /// <summary>
        /// Runs CanPlaceBlock, which may write its own failureCode, and calls DoPlaceBlock only
        /// when it passes. The outcome goes into an out parameter so a prefix can pass its ref
        /// __result straight in.
        /// </summary>
        internal static void DelegateToPlacementPipeline(
            Block instance, IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack,
            BlockSelection blockSel, ref string failureCode, out bool result)
        {
            if (instance.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode))
            {
                instance.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
                result = true;
            }
            else
            {
                // failureCode keeps whatever value CanPlaceBlock left in it, not
                // requiresolidground.
                result = false;
            }
        }

        /// <summary>
        /// Patch for <see cref="BlockBehaviorUnstableFalling"/>.CanPlaceBlock. Honours the
        /// block's allowUnstablePlacement attribute, the behaviour's attachment areas,
        /// exceptions and IsAttached check, reading the block below in dimension 1.
        /// </summary>
        [HarmonyPatch(typeof(BlockBehaviorUnstableFalling), "CanPlaceBlock")]
        public static class BlockBehaviorUnstableFallingPatch
        {
            /// <summary>
            /// Unlike the TryPlaceBlock prefixes, this one only decides and never places the block.
            /// It reports through handling, failureCode and __result, then returns false so the
            /// behaviour's own CanPlaceBlock is skipped.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(
                BlockBehaviorUnstableFalling __instance,
                IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel,
                ref EnumHandling handling, ref string failureCode, ref bool __result)
            {
                if (blockSel?.Position == null) return true;
                // Only X and Z feed the sub-dimension lookup; Y plays no part in deciding whether
                // to redirect.
                if (Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(blockSel.Position.X, blockSel.Position.Z) < MiniDimSubIdThreshold)
                    return true;

                try
                {
                    // PassThrough stays in force on the success paths, so the block and other
                    // behaviours still take part in the decision. Only the failure path switches
                    // to PreventSubsequent, which stops later behaviours from overriding the
                    // refusal.
                    handling = EnumHandling.PassThrough;

                    JsonObject? attributes = __instance.block?.Attributes;
                    // A block whose attributes set allowUnstablePlacement to true is accepted with
                    // no ground check at all. A missing key reads as false.
                    if (attributes != null && attributes["allowUnstablePlacement"].AsBool(false))
                    {
                        __result = true;
                        return false;
                    }

                    // If this field handle could not be resolved, the handle is null and
                    // attachmentAreas ends up null.
                    var attachmentAreas = AttachmentAreasField?.GetValue(__instance) as Cuboidi[];
                    // Only the entry at index 4 is used. A null array, or one with four or fewer
                    // entries, leaves attachmentArea null, and that null is passed to
                    // CanAttachBlockAt as it is.
                    Cuboidi? attachmentArea = attachmentAreas != null && attachmentAreas.Length > 4 ? attachmentAreas[4] : null;
                    // When no exceptions array is available, an empty array is matched, so no
                    // block below is exempted.
                    var exceptions = ExceptionsField?.GetValue(__instance) as AssetLocation[] ?? Array.Empty<AssetLocation>();

                    bool attached = false;
                    // When IsAttached can't be resolved, attached stays false and the block below
                    // alone decides.
                    if (IsAttachedMethod != null)
                    {
                        try
                        {
                            // IsAttached is called with the original, unshifted position. A throw
                            // inside it is swallowed and counts as not attached.
                            attached = (bool)(IsAttachedMethod.Invoke(__instance, new object[] { world.BlockAccessor, blockSel.Position }) ?? false);
                        }
                        catch
                        {
                            attached = false;
                        }
                    }

                    var posBelow = blockSel.Position.DownCopy();
                    posBelow.SetDimension(1);
                    // InternalY is passed so the dimension set on posBelow is part of the lookup,
                    // and layer 0 is read. Unlike in GroundCheckDim1, a null block here is not a
                    // failure; it falls through to success.
                    var blockBelow = world.BlockAccessor.GetBlockOrNull(posBelow.X, posBelow.InternalY, posBelow.Z, 0);
                    // Placement fails only when all four conditions hold: a block exists below,
                    // the placed block is not attached, the block below refuses attachment on its
                    // top face, and it matches no exception code. For example, a block that is not
                    // attached, sitting over an unlisted block that refuses UP attachment, fails.
                    // The same block over an excepted block passes.
                    if (blockBelow != null
                        && !attached
                        && !blockBelow.CanAttachBlockAt(world.BlockAccessor, __instance.block, posBelow, BlockFacing.UP, attachmentArea)
                        && !blockBelow.WildCardMatch(exceptions))
                    {
                        handling = EnumHandling.PreventSubsequent;
                        failureCode = "requiresolidground";
                        __result = false;
                        return false;
                    }

                    // Every other case is accepted, including the case where no block is found
                    // below.
                    __result = true;
                    return false;
                }
                catch (Exception) { return true; }
            }

            /// <summary>
            /// Each handle is resolved once, when the class is initialised. A member that can't be
            /// found leaves its handle null instead of throwing.
            /// </summary>
            private static readonly FieldInfo? AttachmentAreasField = AccessTools.Field(typeof(BlockBehaviorUnstableFalling), "attachmentAreas");
            private static readonly FieldInfo? ExceptionsField = AccessTools.Field(typeof(BlockBehaviorUnstableFalling), "exceptions");
            private static readonly MethodInfo? IsAttachedMethod = AccessTools.Method(typeof(BlockBehaviorUnstableFalling), "IsAttached");
        }

        /// <summary>
        /// Patch for <see cref="BlockToolMold"/>. Placement requires the player to be
        /// sneaking; the prefix keeps that gate since it replaces the original body.
        /// </summary>
        [HarmonyPatch(typeof(BlockToolMold), "TryPlaceBlock")]
        public static class BlockToolMoldPatch
        {
            /// <summary>
            /// The steps run in an order that sets which failureCode is reported: sneaking first,
            /// then the dimension-1 ground check, then CanPlaceBlock and DoPlaceBlock. A player who
            /// isn't sneaking gets onlywhensneaking even over bad ground.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(
                BlockToolMold __instance,
                IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel,
                ref string failureCode, ref bool __result)
            {
                if (blockSel?.Position == null) return true;
                if (Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(blockSel.Position.X, blockSel.Position.Z) < MiniDimSubIdThreshold)
                    return true;

                try
                {
                    // ShiftKey on the player entity's controls is the sneak input. A null player
                    // or entity throws here, and the catch then runs the original method.
                    bool isSneaking = byPlayer.Entity.Controls.ShiftKey;
                    if (!isSneaking)
                    {
                        failureCode = "onlywhensneaking";
                        __result = false;
                        return false;
                    }

                    if (!GroundCheckDim1(world, __instance, blockSel.Position))
                    {
                        failureCode = "requiresolidground";
                        __result = false;
                        return false;
                    }

                    // Past the ground check, the true or false outcome comes from CanPlaceBlock
                    // through DelegateToPlacementPipeline.
                    DelegateToPlacementPipeline(__instance, world, byPlayer, itemstack, blockSel, ref failureCode, out __result);
                    return false;
                }
                catch (Exception) { return true; }
            }
        }

        /// <summary>
        /// Patch for <see cref="BlockIngotMold"/>.
        /// </summary>
        [HarmonyPatch(typeof(BlockIngotMold), "TryPlaceBlock")]
        public static class BlockIngotMoldPatch
        {
            /// <summary>
            /// Same sequence as the tool-mold prefix: the sneak gate, then the dimension-1 ground
            /// check, then the placement pipeline.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(
                BlockIngotMold __instance,
                IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel,
                ref string failureCode, ref bool __result)
            {
                if (blockSel?.Position == null) return true;
                if (Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(blockSel.Position.X, blockSel.Position.Z) < MiniDimSubIdThreshold)
                    return true;

                try
                {
                    // Ingot molds, like tool molds, are only placed while sneaking.
                    bool isSneaking = byPlayer.Entity.Controls.ShiftKey;
                    if (!isSneaking)
                    {
                        failureCode = "onlywhensneaking";
                        __result = false;
                        return false;
                    }

                    // Ground is checked only after the sneak gate passes, so only a sneaking
                    // player can be told requiresolidground.
                    if (!GroundCheckDim1(world, __instance, blockSel.Position))
                    {
                        failureCode = "requiresolidground";
                        __result = false;
                        return false;
                    }

                    DelegateToPlacementPipeline(__instance, world, byPlayer, itemstack, blockSel, ref failureCode, out __result);
                    return false;
                }
                catch (Exception) { return true; }
            }
        }

        /// <summary>
        /// Patch for <see cref="BlockSmeltingContainer"/> (crucible).
        /// </summary>
        [HarmonyPatch(typeof(BlockSmeltingContainer), "TryPlaceBlock")]
        public static class BlockSmeltingContainerPatch
        {
            /// <summary>
            /// There is no sneak requirement. The dimension-1 ground check comes first, and
            /// CanPlaceBlock runs only if the block below can take the crucible.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(
                BlockSmeltingContainer __instance,
                IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel,
                ref string failureCode, ref bool __result)
            {
                if (blockSel?.Position == null) return true;
                if (Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(blockSel.Position.X, blockSel.Position.Z) < MiniDimSubIdThreshold)
                    return true;

                try
                {
                    if (!GroundCheckDim1(world, __instance, blockSel.Position))
                    {
                        failureCode = "requiresolidground";
                        __result = false;
                        return false;
                    }

                    DelegateToPlacementPipeline(__instance, world, byPlayer, itemstack, blockSel, ref failureCode, out __result);
                    return false;
                }
                catch (Exception) { return true; }
            }
        }

        /// <summary>
        /// Patch for <see cref="BlockCookingContainer"/>: runs CanPlaceBlock, then the
        /// dimension-1 ground check, then places the block directly via DoPlaceBlock.
        /// </summary>
        [HarmonyPatch(typeof(BlockCookingContainer), "TryPlaceBlock")]
        public static class BlockCookingContainerPatch
        {
            /// <summary>
            /// The order differs from the other TryPlaceBlock prefixes: CanPlaceBlock runs before
            /// the ground check. A vanilla refusal therefore keeps its own failureCode, and
            /// requiresolidground appears only once the vanilla checks pass.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(
                BlockCookingContainer __instance,
                IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel,
                ref string failureCode, ref bool __result)
            {
                if (blockSel?.Position == null) return true;
                if (Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(blockSel.Position.X, blockSel.Position.Z) < MiniDimSubIdThreshold)
                    return true;

                try
                {
                    // Step 1: regular placement checks.
                    if (!__instance.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode))
                    {
                        // failureCode is left as CanPlaceBlock set it.
                        __result = false;
                        return false;
                    }

                    // Step 2: ground-check in dimension 1.
                    if (!GroundCheckDim1(world, __instance, blockSel.Position))
                    {
                        failureCode = "requiresolidground";
                        __result = false;
                        return false;
                    }

                    // Step 3: place the block directly.
                    __instance.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
                    // __result becomes true only after DoPlaceBlock returns. If DoPlaceBlock
                    // throws, the catch returns true and the original TryPlaceBlock runs.
                    __result = true;
                    return false;
                }
                catch (Exception) { return true; }
            }
        }

        /// <summary>Patch for <see cref="BlockKnappingSurface"/>.</summary>
        [HarmonyPatch(typeof(BlockKnappingSurface), "TryPlaceBlock")]
        public static class BlockKnappingSurfacePatch
        {
            /// <summary>
            /// The dimension-1 ground check comes first, then the placement pipeline, with no sneak
            /// gate. This is the same shape as the crucible and sticks-layer prefixes.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(
                BlockKnappingSurface __instance,
                IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel,
                ref string failureCode, ref bool __result)
            {
                // A selection without a position, or one in a host sub-dimension, runs the
                // original TryPlaceBlock.
                if (blockSel?.Position == null) return true;
                if (Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(blockSel.Position.X, blockSel.Position.Z) < MiniDimSubIdThreshold)
                    return true;

                try
                {
                    if (!GroundCheckDim1(world, __instance, blockSel.Position))
                    {
                        failureCode = "requiresolidground";
                        __result = false;
                        return false;
                    }

                    DelegateToPlacementPipeline(__instance, world, byPlayer, itemstack, blockSel, ref failureCode, out __result);
                    return false;
                }
                catch (Exception) { return true; }
            }
        }

        /// <summary>
        /// Patch for <see cref="BlockSticksLayer"/>. Mirror sibling of
        /// <see cref="BlockKnappingSurfacePatch"/>.
        /// </summary>
        [HarmonyPatch(typeof(BlockSticksLayer), "TryPlaceBlock")]
        public static class BlockSticksLayerPatch
        {
            /// <summary>
            /// Same body as the knapping-surface prefix, bound to BlockSticksLayer.TryPlaceBlock.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(
                BlockSticksLayer __instance,
                IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel,
                ref string failureCode, ref bool __result)
            {
                if (blockSel?.Position == null) return true;
                if (Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(blockSel.Position.X, blockSel.Position.Z) < MiniDimSubIdThreshold)
                    return true;

                try
                {
                    // Air or an unloaded spot below in dimension 1 yields requiresolidground, and
                    // the pipeline never runs.
                    if (!GroundCheckDim1(world, __instance, blockSel.Position))
                    {
                        failureCode = "requiresolidground";
                        __result = false;
                        return false;
                    }

                    DelegateToPlacementPipeline(__instance, world, byPlayer, itemstack, blockSel, ref failureCode, out __result);
                    // Returning false keeps the original TryPlaceBlock from running after the
                    // pipeline has already placed the block or refused it.
                    return false;
                }
                catch (Exception) { return true; }
            }
        }
    }
}
