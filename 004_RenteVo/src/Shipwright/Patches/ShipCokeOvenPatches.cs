using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Shipwright server-side cokeOven TestCokable mini-dim
/// rewrite. Vanilla <c>BlockEntityCoalPile.TestCokable</c> reads every
/// horizontal-neighbour and 3x3x3 ring block from the project's
/// <c>Api.World.BlockAccessor</c>, which resolves positions in dim 0
/// &mdash; for a coal pile sealed in a small brick enclosure on a
/// chunky-ship deck, the queried positions are at the resolved
/// dim-0 world coord (intended world + Y*32 808 m offset), not the
/// intended brick neighbours. The result is a permanent
/// <c>false</c> for <c>TestCokable</c>, which prevents the
/// vanilla <c>==3 -&gt; becomeCoke via TransitionableProps(Type=Cooking)</c>
/// block transition from firing on char-completion.
///
/// <para>
/// The fix: detect whether the coal pile is in a mini-dim sub-dim
/// (<c>SubDimensionIdForPos &gt;= 1,000,000</c>) and route the TestCokable
/// read through the host ship's <c>IBlockAccessor</c>. Non-mini-dim
/// callers (theoretically impossible &mdash; coal piles only live on
/// ships &mdash; but defended for safety) fall through to vanilla.
/// </para>
///
/// <para>
/// Patch shape: Prefix-only replacement of <c>TestCokable</c>, returning
/// <c>false</c> from the prefix when the pile is mini-dim and the host
/// ship resolves. Mirrors the belt-and-braces pattern of
/// <c>[HarmonyPatch(typeof(SimpleVoxelPhysics), "HandleHit")]</c>: instance-method
/// patch with explicit types list, no <c>[HarmonyArgument]</c> magic, no
/// reflection on protected fields, fail-soft fallthrough on any
/// resolver error.
/// </para>
/// </summary>
[HarmonyPatch]
public static class ShipCokeOvenPatches
{
    /// <summary>
    /// Replace <c>BlockEntityCoalPile.TestCokable()</c> for mini-dim
    /// sub-dim coal piles. Originally vanilla uses
    /// <c>Api.World.BlockAccessor</c>, which always resolves to dim 0.
    /// For coal piles on a chunky-ship deck, the queried positions are
    /// at intended_world_coord + Y_story*32 (the offset encoding key)
    /// instead of the intended ship-interior coordinate &mdash; the
    /// vanilla <c>BlockCokeOvenDoor</c>'s segment-marker arithmetic
    /// (<c>pos - facingDir - facingDirNeib</c>) lands somewhere in
    /// dim-0 geology rather than in the ship.
    /// </summary>
    /// <remarks>
    /// Current shipped condition: the pile is in a mini-dim sub-dim (SubDimensionIdForPos()
    /// >= 1,000,000) AND <c>BlockEntity.Pos</c> and <c>BlockEntity.Api</c> are non-null. The
    /// api-null check matters because <c>BlockEntityCoalPile</c> is constructed in WG/chunk-load
    /// contexts where <c>Api</c> can be null until <c>Initialize</c> runs; falling through on
    /// a null api triggers vanilla's <c>Api.World.BlockAccessor</c> path, which is the safest
    /// behaviour during boot.
    /// </remarks>
    [HarmonyPatch(typeof(BlockEntityCoalPile), "TestCokable")]
    [HarmonyPrefix]
    public static bool Prefix_TestCokable(BlockEntityCoalPile __instance, ref bool __result)
    {
        if (__instance == null) return true;
        // Api can be null before Initialize; vanilla handles that case.
        if (__instance.Pos == null || __instance.Api == null) return true;

        BlockPos pos = __instance.Pos;
        int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);

        // Below the mini-dim threshold the pile is in the ordinary world, so vanilla's accessor is
        // correct.
        if (subDimId < 1_000_000) return true;

        IWorldAccessor world = __instance.Api.World;
        try
        {
            __result = ComputeCokableMiniDim(world, pos, subDimId);
            // Returning false skips vanilla so its ordinary-world reads cannot override the
            // ship-based result.
            return false;
        }
        catch (System.Exception ex)
        {
            // Fail-soft: if the resolver or mini-dim read path throws,
            // fall through to vanilla so the game doesn't crash. The
            // coal pile will continue to behave as before (won't convert
            // to coke), but no exception propagates to the ECS thread.
            __instance.Api.Logger.Warning(
                "[shipwright] ShipCokeOvenPatches.Prefix_TestCokable threw on mini-dim Pos {0}; " +
                "falling through to vanilla (coal pile may not detect a coke-oven enclosure). {1}",
                pos, ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Vanilla TestCokable algorithm reimplemented to read against
    /// the host ship's mini-dim accessor. Mirrors vanilla's logic
    /// in <c>BlockEntityCoalPile.TestCokable</c>
    /// (BlockEntityCoalPile.cs:402-440) verbatim except the
    /// <c>Api.World.BlockAccessor</c> read is replaced by the
    /// ship-resolved accessor.
    /// </summary>
    private static bool ComputeCokableMiniDim(IWorldAccessor world, BlockPos pos, int subId)
    {
        if (!BlockPosShipResolver.TryGetShipBySubDimId(world, subId, out EntityChunkyShip? ship)
            || ship?.Dimension == null)
        {
            // No resolvable ship counts as not cokable rather than falling back to vanilla.
            return false;
        }

        IBlockAccessor blockAccess = ship.Dimension;
        bool hasDoor = false;
        // Any one closed coke oven door on the four horizontal sides satisfies the door condition.
        foreach (BlockFacing horizontal in BlockFacing.HORIZONTALS)
        {
            int nbX = pos.X + horizontal.Normali.X;
            int nbY = pos.InternalY + horizontal.Normali.Y;
            int nbZ = pos.Z + horizontal.Normali.Z;
            // Reads use InternalY and dimension 0 on the ship's own accessor, so coordinates stay
            // in ship-interior space.
            Block block = blockAccess.GetBlockOrNull(nbX, nbY, nbZ, 0);
            if (block is BlockCokeOvenDoor && block.Variant["state"] == "closed")
            {
                hasDoor = true;
            }
        }

        int viableNeighbors = 0;
        int viableDiagonals = 0;
        for (int xx = -1; xx <= 1; xx++)
        {
            for (int zz = -1; zz <= 1; zz++)
            {
                // Scans the full 3x3x3 cube including the pile's own cell; cells with both x and z
                // offset count as diagonals, all others including pure vertical ones count as
                // neighbours.
                for (int yy = -1; yy <= 1; yy++)
                {
                    int nbX = pos.X + xx;
                    int nbY = pos.InternalY + yy;
                    int nbZ = pos.Z + zz;
                    Block block = blockAccess.GetBlockOrNull(nbX, nbY, nbZ, 0);
                    if (block == null) continue;
                    bool diagonal = xx != 0 && zz != 0;
                    if (block.Attributes?["cokeOvenViable"].AsBool(false) != true) continue;
                    if (diagonal) viableDiagonals++;
                    else viableNeighbors++;
                }
            }
        }

        // Example: a closed door plus 12 viable non-diagonal cells and 8 viable diagonal cells
        // passes; 11 neighbours or 7 diagonals fails.
        if (!hasDoor || viableNeighbors < 12 || viableDiagonals < 8)
        {
            return false;
        }

        // The block directly above the pile must itself be coke-oven viable; a missing block there
        // fails the test.
        BlockPos walkPos = pos.UpCopy(1);
        Block walkBlock = blockAccess.GetBlockOrNull(walkPos.X, walkPos.InternalY, walkPos.Z, 0);
        if (walkBlock == null) return false;

        return walkBlock.Attributes?["cokeOvenViable"].AsBool(false) ?? false;
    }
}
