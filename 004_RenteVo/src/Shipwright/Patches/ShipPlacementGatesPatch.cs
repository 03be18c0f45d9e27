/*
 * Keeps saplings off chunky-ship decks and makes plant block entities on a deck read climate and
 * rain-map data for where the ship actually is. A cell belongs to a mini-dimension when its
 * sub-dimension id, taken from its X and Z, is 1,000,000 or more. The placement prefix refuses
 * saplings on such cells. For plants, the method table's transpiler rewrites each matching
 * IBlockAccessor call in a patched method into a call to a static helper, passing the method's arg
 * 0 as an extra last argument. Each helper then forwards the call, moving the position to the
 * ship's overworld cell when it can find the ship.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RenteVo.Shipwright;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Prefix on <c>Block.CanPlaceBlock</c>: refuses saplings placed on a
/// chunky-ship mini-dim cell and sends the player a sapling-specific
/// error message.
/// </summary>
[HarmonyPatch(typeof(Block), "CanPlaceBlock")]
public static class ShipPlacementGatesPatch
{
    /// <summary>
    /// Sub-dimension ids at or above this value mark mini-dimension cells. The climate helpers use
    /// the same literal.
    /// </summary>
    private const int MiniDimSubIdThreshold = 1_000_000;

    /// <summary>
    /// Pure sub-id check: returns true iff the cell lies in a mini-dim.
    /// </summary>
    private static bool IsMiniDimCell(BlockPos pos)
    {
        // A missing position counts as an overworld cell, so the prefix leaves the decision to
        // vanilla.
        if (pos == null) return false;
        return Dimensions.SubDimensionIdForPos(pos.X, pos.Z) >= MiniDimSubIdThreshold;
    }

    /// <summary>
    /// Returns <c>true</c> (vanilla placement continues) for overworld cells
    /// and non-sapling blocks. For saplings on a mini-dim cell, sets the
    /// result to <c>false</c>, silences the vanilla failure code and sends
    /// the sapling refusal lang key to the placing player.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    public static bool Prefix(
        Block __instance,
        IPlayer byPlayer,
        BlockSelection blockSel,
        ref string failureCode,
        ref bool __result)
    {
        // Without a block or a selection there is no cell to check, so vanilla placement rules
        // decide.
        if (__instance is null || blockSel is null) return true;
        try
        {
            // Overworld cells are never gated; only mini-dimension cells go on to the block check.
            if (!IsMiniDimCell(blockSel.Position)) return true;
            string? langKey = GetGateLangKey(__instance);
            // A null key means the block is not gated, so vanilla placement continues even on a
            // deck.
            if (langKey is null) return true;
            // Setting __result here matters because returning false below skips the original
            // method, so this value is what callers get.
            __result = false;
            failureCode = "__ignore__";
            // Only server players get the message. In any other case the placement is still
            // refused, but no text is shown.
            if (byPlayer is IServerPlayer sp)
                sp.SendIngameError("", Lang.Get(langKey));
            // False tells Harmony to skip the vanilla CanPlaceBlock body and any lower-priority
            // prefixes that would run after this one.
            return false;
        }
        catch (Exception)
        {
            // Any exception during the check falls back to vanilla placement instead of blocking
            // the player.
            return true;
        }
    }

    /// <summary>
    /// Classifies the blocks the gate refuses: only <see cref="BlockSapling"/>.
    /// </summary>
    private static string? GetGateLangKey(Block block)
    {
        // The is-check also matches subclasses of BlockSapling.
        if (block is BlockSapling)
            return "rentevo:shipwright-no-saplings";
        return null;
    }
}

/// <summary>
/// Helpers called from the plant BE transpilers: berry bushes and
/// fruit-tree roots/branches on a chunky-ship deck sample climate and the
/// rain map at the ship's rendered overworld position instead of the
/// +8 km offset coord.
/// </summary>
public static class ShipPlantBeClimateHelpers
{
    /// <summary>
    /// The subject is the patched method's arg 0. A behavior is unwrapped to the block entity that
    /// owns it. Any other object yields null, and the helper then makes the original call
    /// unchanged.
    /// </summary>
    private static BlockEntity? AsBlockEntity(object? subject) => subject switch
    {
        BlockEntity be => be,
        BlockEntityBehavior bh => bh.Blockentity,
        _ => null,
    };
    /// <summary>
    /// The out position starts as the input position, so on any false return it still holds the
    /// original cell. It returns true only when the cell's sub-dimension maps to a ship that has a
    /// Dimension.
    /// </summary>
    private static bool TryGetRenderedDim0Pos(BlockEntity? be, BlockPos? bePos, out BlockPos? renderedDim0Pos)
    {
        renderedDim0Pos = bePos;

        if (be is null || bePos is null) return false;
        int subDimId = Dimensions.SubDimensionIdForPos(bePos.X, bePos.Z);
        if (subDimId < 1_000_000) return false;

        var world = be.Api?.World;
        if (world is null) return false;

        if (!RenteVo.Shipwright.Util.BlockPosShipResolver.TryGetShipBySubDimId(
                world, subDimId, out var shipEntity) || shipEntity?.Dimension is null) return false;

        Vec3d dim0 = RenteVo.Shipwright.Util.MiniDimCoords.OffsetToWorld(
            bePos.X, bePos.InternalY, bePos.Z, shipEntity.Dimension);

        double dim0X = dim0.X;
        double dim0Y = dim0.Y;
        double dim0Z = dim0.Z;

        // Math.Floor rounds toward minus infinity, whereas a plain cast truncates toward zero. For
        // example, -3.4 becomes -4 with Floor but -3 with a cast. The result is built in dimension
        // 0.
        renderedDim0Pos = new BlockPos((int)Math.Floor(dim0X), (int)Math.Floor(dim0Y), (int)Math.Floor(dim0Z), 0);
        return true;
    }
    /// <summary>
    /// After the rewrite, the accessor and the original arguments are already on the stack, and the
    /// transpiler pushes the subject last. So this static signature is the original parameter list
    /// with the accessor first and the subject appended.
    /// </summary>
    public static ClimateCondition? MaybeRedirectGetClimate3(
        IBlockAccessor self,
        BlockPos? pos,
        EnumGetClimateMode mode,
        double totalDays,
        object? subject)
    {
        var be = AsBlockEntity(subject);
        if (be is null || pos is null || self is null)
        {
            // With no accessor there is nothing to forward to, so the helper returns null.
            if (self is null) return null;
            // When the subject or position is missing, the original call runs unchanged.
            return self.GetClimateAt(pos, mode, totalDays);
        }
        if (!TryGetRenderedDim0Pos(be, pos, out var target))
        {
            return self.GetClimateAt(pos, mode, totalDays);
        }
        return self.GetClimateAt(target, mode, totalDays);
    }
    /// <summary>
    /// Same flow as the three-argument helper, with baseClimate passed through untouched.
    /// </summary>
    public static ClimateCondition? MaybeRedirectGetClimate4(
        IBlockAccessor self,
        BlockPos? pos,
        ClimateCondition? baseClimate,
        EnumGetClimateMode mode,
        double totalDays,
        object? subject)
    {
        var be = AsBlockEntity(subject);
        if (be is null || pos is null || self is null)
        {
            if (self is null) return null;
            return self.GetClimateAt(pos, baseClimate, mode, totalDays);
        }
        if (!TryGetRenderedDim0Pos(be, pos, out var target))
        {
            return self.GetClimateAt(pos, baseClimate, mode, totalDays);
        }
        return self.GetClimateAt(target, baseClimate, mode, totalDays);
    }

    /// <summary>
    /// Forwards through the three-argument overload with totalDays fixed at 0.
    /// </summary>
    public static ClimateCondition? MaybeRedirectGetClimate2(
        IBlockAccessor self,
        BlockPos? pos,
        EnumGetClimateMode mode,
        object? subject)
    {
        var be = AsBlockEntity(subject);
        if (be is null || pos is null || self is null)
        {
            if (self is null) return null;
            return self.GetClimateAt(pos, mode, 0);
        }
        if (!TryGetRenderedDim0Pos(be, pos, out var target))
        {
            return self.GetClimateAt(pos, mode, 0);
        }
        return self.GetClimateAt(target, mode, 0);
    }
    /// <summary>
    /// The position is not mapped to the overworld here. For a deck cell, the result is placed
    /// relative to the cell's own Y from a sky-exposure test. For example, at Y = 110 it returns
    /// 109 when the cell is exposed and 111 when it is covered. No ship lookup happens; only the
    /// world is needed.
    /// </summary>
    public static int MaybeRedirectGetRainMapHeight(
        IBlockAccessor self,
        BlockPos? pos,
        object? subject)
    {
        var be = AsBlockEntity(subject);
        if (be is null || pos is null || self is null)
        {
            // With no accessor, 0 is returned as the height.
            if (self is null) return 0;
            return self.GetRainMapHeightAt(pos);
        }

        int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
        if (subDimId < 1_000_000)
        {
            return self.GetRainMapHeightAt(pos);
        }

        var world = be.Api?.World;
        if (world is null)
        {
            return self.GetRainMapHeightAt(pos);
        }

        bool skyExposed = RenteVo.Shipwright.Util.MiniDimSampleHelper.IsBeSkyExposed(world, pos, "");
        return skyExposed ? pos.Y - 1 : pos.Y + 1;
    }
}

/// <summary>
/// Holds the shared transpiler and the MethodInfo pairs it swaps: four IBlockAccessor targets, each
/// mapped to one helper.
/// </summary>
internal static class ShipPlantBeClimateMethodTable
{
    /// <summary>
    /// Replaces every climate or rain-map call with the matching helper,
    /// passing the patched method's <c>this</c> as the subject argument.
    /// </summary>
    internal static IEnumerable<CodeInstruction> SharedTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var insn in instructions)
        {
            System.Reflection.MethodInfo? replacement = null;
            // Calls matches one exact MethodInfo, so the three GetClimateAt overloads are told
            // apart by their parameter types. Only the first match applies.
            if (insn.Calls(GetClimateAt3Arg)) replacement = Override3Arg;
            else if (insn.Calls(GetClimateAt4Arg)) replacement = Override4Arg;
            else if (insn.Calls(GetClimateAt2Arg)) replacement = Override2Arg;
            else if (insn.Calls(GetRainMapHeightAtBlockPos)) replacement = OverrideRainMap;

            // Every instruction that is not one of the four calls is passed through as-is.
            if (replacement is null)
            {
                yield return insn;
                continue;
            }
            // The original call instruction is replaced by two instructions. Its receiver and
            // arguments stay on the stack, and Ldarg_0 adds the subject. The new static call
            // consumes all of them and returns the same type, so the stack stays balanced.
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, replacement);
        }
    }

    /// <summary>
    /// These lookups run when the type is initialised. A missing method throws, which surfaces as a
    /// TypeInitializationException on first use, such as during patching.
    /// </summary>
    internal static readonly System.Reflection.MethodInfo GetClimateAt3Arg =
        AccessTools.Method(typeof(IBlockAccessor), "GetClimateAt", new System.Type[] { typeof(BlockPos), typeof(EnumGetClimateMode), typeof(double) })
            ?? throw new System.InvalidOperationException("[shipwright] IBlockAccessor.GetClimateAt(BlockPos, EnumGetClimateMode, double) not found -- VS API drift. M5.9-D plant climate patch cannot install.");
    internal static readonly System.Reflection.MethodInfo GetClimateAt4Arg =
        AccessTools.Method(typeof(IBlockAccessor), "GetClimateAt", new System.Type[] { typeof(BlockPos), typeof(ClimateCondition), typeof(EnumGetClimateMode), typeof(double) })
            ?? throw new System.InvalidOperationException("[shipwright] IBlockAccessor.GetClimateAt(BlockPos, ClimateCondition, EnumGetClimateMode, double) not found -- VS API drift. M5.9-D plant climate patch cannot install.");
    internal static readonly System.Reflection.MethodInfo GetClimateAt2Arg =
        AccessTools.Method(typeof(IBlockAccessor), "GetClimateAt", new System.Type[] { typeof(BlockPos), typeof(EnumGetClimateMode) })
            ?? throw new System.InvalidOperationException("[shipwright] IBlockAccessor.GetClimateAt(BlockPos, EnumGetClimateMode) not found -- VS API drift. M5.9-D plant climate patch cannot install.");
    internal static readonly System.Reflection.MethodInfo GetRainMapHeightAtBlockPos =
        AccessTools.Method(typeof(IBlockAccessor), nameof(IBlockAccessor.GetRainMapHeightAt), new System.Type[] { typeof(BlockPos) })
            ?? throw new System.InvalidOperationException("[shipwright] IBlockAccessor.GetRainMapHeightAt(BlockPos) not found -- VS API drift. M5.9-D plant climate patch cannot install.");

    /// <summary>
    /// Each helper name is unique, so looking it up by name alone finds exactly one method.
    /// </summary>
    internal static readonly System.Reflection.MethodInfo Override3Arg =
        AccessTools.Method(typeof(ShipPlantBeClimateHelpers), nameof(ShipPlantBeClimateHelpers.MaybeRedirectGetClimate3))
            ?? throw new System.InvalidOperationException("[shipwright] MaybeRedirectGetClimate3 not found -- M5.9-D build broken.");
    internal static readonly System.Reflection.MethodInfo Override4Arg =
        AccessTools.Method(typeof(ShipPlantBeClimateHelpers), nameof(ShipPlantBeClimateHelpers.MaybeRedirectGetClimate4))
            ?? throw new System.InvalidOperationException("[shipwright] MaybeRedirectGetClimate4 not found -- M5.9-D build broken.");
    internal static readonly System.Reflection.MethodInfo Override2Arg =
        AccessTools.Method(typeof(ShipPlantBeClimateHelpers), nameof(ShipPlantBeClimateHelpers.MaybeRedirectGetClimate2))
            ?? throw new System.InvalidOperationException("[shipwright] MaybeRedirectGetClimate2 not found -- M5.9-D build broken.");
    internal static readonly System.Reflection.MethodInfo OverrideRainMap =
        AccessTools.Method(typeof(ShipPlantBeClimateHelpers), nameof(ShipPlantBeClimateHelpers.MaybeRedirectGetRainMapHeight))
            ?? throw new System.InvalidOperationException("[shipwright] MaybeRedirectGetRainMapHeight not found -- M5.9-D build broken.");
}
