using System;
using RenteVo.Idol;

namespace RenteVo.Shipwright.Util;

/// <summary>
/// Attribute key + sub-key names for persisting a ship's fluid-displacement
/// CARVE SET (the world positions it carved, plus the fluid block id that was
/// at each one) under a ship BE's <c>ITreeAttribute</c> — so the set survives a
/// server restart and the ship can reconcile on load.
///
/// <para>
/// Positions are stored as three parallel <c>int[]</c> arrays (x, y, z) with a
/// fourth parallel array of fluid block ids.
/// </para>
///
/// <para><b>SAVE CLEARING</b></para>
///
/// <para>
/// When the carve set is empty we CLEAR the attribute entirely, so the
/// persisted set always mirrors the current carve set.
/// </para>
/// </summary>
public static class ShipFluidDisplacementPersistence
{
    /// <summary>Outer tree-attribute key on the ship BE.</summary>
    public const string AttributeKey = "shipwright_fluid_displacement";

    /// <summary>Sub-key for the carved cells' X coordinates (parallel array).</summary>
    public const string SubKeyPosX = "posX";

    /// <summary>Sub-key for the carved cells' Y coordinates (parallel array).</summary>
    public const string SubKeyPosY = "posY";

    /// <summary>Sub-key for the carved cells' Z coordinates (parallel array).</summary>
    public const string SubKeyPosZ = "posZ";

    /// <summary>
    /// Sub-key for the fluid block id that was carved at each corresponding
    /// position. Parallel array — index <c>i</c> of <c>fluidIds</c> is the
    /// fluid that was at the position at index <c>i</c> of the position arrays.
    /// 0 means there was no fluid to restore.
    /// </summary>
    public const string SubKeyFluidIds = "fluidIds";

    /// <summary>
    /// Persist a carve set. An empty <paramref name="positions"/> CLEARS the
    /// attribute so a stale set doesn't survive.
    /// </summary>
    /// <param name="parent">BE-side tree attribute (the ship's <c>Attributes</c>).</param>
    /// <param name="positions">
    /// Carved world positions. MUST be parallel with <paramref name="fluidIds"/>.
    /// </param>
    /// <param name="fluidIds">
    /// Fluid block id at each corresponding position. MUST be parallel with
    /// <paramref name="positions"/>. Use 0 for "no fluid to restore".
    /// </param>
    public static void Save(
        Vintagestory.API.Datastructures.ITreeAttribute parent,
        Vintagestory.API.MathTools.BlockPos[] positions,
        int[] fluidIds)
    {
        if (parent == null) throw new ArgumentNullException(nameof(parent));
        if (positions == null) throw new ArgumentNullException(nameof(positions));
        if (fluidIds == null) throw new ArgumentNullException(nameof(fluidIds));
        // Index i of each array describes the same cell, so a length mismatch would pair positions
        // with the wrong fluid.
        if (positions.Length != fluidIds.Length)
        {
            throw new ArgumentException(
                $"positions.Length ({positions.Length}) != fluidIds.Length ({fluidIds.Length}); " +
                "carve set arrays must be parallel.",
                nameof(fluidIds));
        }

        // Writing zero-length arrays would make TryLoad return false anyway; removing the key
        // keeps the attribute tree smaller.
        if (positions.Length == 0)
        {
            // Empty carve set: clear the attribute so a stale prior carve set
            // does not survive.
            Clear(parent);
            return;
        }

        var x = new int[positions.Length];
        var y = new int[positions.Length];
        var z = new int[positions.Length];
        for (int i = 0; i < positions.Length; i++)
        {
            var p = positions[i];
            x[i] = p.X;
            // InternalY is stored, not Y, so the dimension offset survives; TryLoad rebuilds with
            // the three-int BlockPos constructor from the same value.
            y[i] = p.InternalY;
            z[i] = p.Z;
        }

        var sub = new Vintagestory.API.Datastructures.TreeAttribute();
        sub[SubKeyPosX] = new Vintagestory.API.Datastructures.IntArrayAttribute(x);
        sub[SubKeyPosY] = new Vintagestory.API.Datastructures.IntArrayAttribute(y);
        sub[SubKeyPosZ] = new Vintagestory.API.Datastructures.IntArrayAttribute(z);
        // The caller's fluidIds array is stored as-is, so mutating it after Save changes the saved
        // set.
        sub[SubKeyFluidIds] = new Vintagestory.API.Datastructures.IntArrayAttribute(fluidIds);
        parent[AttributeKey] = sub;
    }

    /// <summary>
    /// Read the carve set (positions + parallel fluid block ids) from a ship
    /// BE's tree attribute. Returns <c>false</c> if the attribute is absent,
    /// its sub-tree is malformed (missing a field, wrong typed array, array
    /// length mismatch) or it holds no cells.
    /// </summary>
    /// <param name="parent">BE-side tree attribute (the ship's <c>Attributes</c>).</param>
    /// <param name="positions">
    /// Reconstructed world positions; empty array when the attribute is absent
    /// or malformed.
    /// </param>
    /// <param name="fluidIds">
    /// Parallel fluid block ids. Empty array when absent or malformed.
    /// </param>
    /// <returns><c>true</c> if a VALID, non-empty carve set was read.</returns>
    public static bool TryLoad(
        Vintagestory.API.Datastructures.ITreeAttribute parent,
        out Vintagestory.API.MathTools.BlockPos[] positions,
        out int[] fluidIds)
    {
        if (parent == null) throw new ArgumentNullException(nameof(parent));

        // Outs are set to empty arrays first so every false return leaves callers with non-null,
        // zero-length results.
        positions = Array.Empty<Vintagestory.API.MathTools.BlockPos>();
        fluidIds = Array.Empty<int>();

        var sub = parent.GetTreeAttribute(AttributeKey);
        if (sub == null) return false;

        if (!TryReadIntArray(sub, SubKeyPosX, out var x)) return false;
        if (!TryReadIntArray(sub, SubKeyPosY, out var y)) return false;
        if (!TryReadIntArray(sub, SubKeyPosZ, out var z)) return false;
        // All four keys must be present and IntArrayAttribute; a missing or wrongly typed one
        // rejects the whole set.
        if (!TryReadIntArray(sub, SubKeyFluidIds, out var ids)) return false;

        int n = x.Length;
        // Example: x and z hold 5 entries but ids holds 4; the set is refused rather than
        // truncated to 4.
        if (y.Length != n || z.Length != n || ids.Length != n)
        {
            // Malformed: parallel arrays disagree on length. Refuse to restore.
            return false;
        }
        if (n == 0)
        {
            // No carved cells — nothing to restore.
            return false;
        }

        var p = new Vintagestory.API.MathTools.BlockPos[n];
        for (int i = 0; i < n; i++)
        {
            // Rebuilt from the saved InternalY, so it mirrors the Save encoding.
            p[i] = new Vintagestory.API.MathTools.BlockPos(x[i], y[i], z[i]);
        }
        positions = p;
        fluidIds = ids;
        return true;
    }

    /// <summary>
    /// Remove the persisted carve set from a ship BE's tree attribute (no-op if
    /// absent). Called by <see cref="Save"/> on empty carve sets.
    /// </summary>
    /// <param name="parent">BE-side tree attribute (the ship's <c>Attributes</c>).</param>
    public static void Clear(Vintagestory.API.Datastructures.ITreeAttribute parent)
    {
        if (parent == null) throw new ArgumentNullException(nameof(parent));
        parent.RemoveAttribute(AttributeKey);
    }

    /// <summary>
    /// Reads an int array under <paramref name="key"/>. Returns <c>false</c> when
    /// the key is missing or holds a different attribute type.
    /// </summary>
    private static bool TryReadIntArray(
        Vintagestory.API.Datastructures.ITreeAttribute subTree,
        string key,
        out int[] values)
    {
        values = Array.Empty<int>();
        if (!subTree.TryGetAttribute(key, out var attr)) return false;
        if (attr is not Vintagestory.API.Datastructures.IntArrayAttribute intArray) return false;
        // A null array payload reads as empty, which later fails the length or n == 0 check.
        values = intArray.value ?? Array.Empty<int>();
        return true;
    }

    // ---------------------------------------------------------------------
    // Reconciliation
    // ---------------------------------------------------------------------

    /// <summary>
    /// Re-apply the carve over every persisted position:
    /// <list type="bullet">
    ///   <item>If the fluid id read at the position is negative (unloaded) → skip.</item>
    ///   <item>If it is 0 (no fluid there) → already correct.</item>
    ///   <item>Otherwise → clear the fluid layer at the position again.</item>
    /// </list>
    /// </summary>
    /// <param name="positions">World positions saved by a previous <see cref="Save"/> call. May be empty (no-op).</param>
    /// <param name="readFluidId">Fluid block id currently at the given position; negative when unloaded.</param>
    /// <param name="setBlock">
    /// Block placement callback (block id, absolute world position, layer
    /// <c>2</c> = fluid layer). Server-only.
    /// </param>
    /// <returns>A <see cref="ReconcileReport"/> with the three outcome counts.</returns>
    public static ReconcileReport Reconcile(
        Vintagestory.API.MathTools.BlockPos[] positions,
        Func<Vintagestory.API.MathTools.BlockPos, int> readFluidId,
        Action<int, Vintagestory.API.MathTools.BlockPos, int> setBlock)
    {
        if (positions == null) throw new ArgumentNullException(nameof(positions));
        if (readFluidId == null) throw new ArgumentNullException(nameof(readFluidId));
        if (setBlock == null) throw new ArgumentNullException(nameof(setBlock));

        int recarvedCount = 0;
        int unloadedSkipCount = 0;
        int alreadyCorrectCount = 0;
        for (int i = 0; i < positions.Length; i++)
        {
            var pos = positions[i];
            int fluidId = readFluidId(pos);
            // A negative id means the reader could not see the cell; it is counted but not
            // touched, so a later pass must retry it.
            if (fluidId < 0)
            {
                unloadedSkipCount++;
                continue;
            }
            if (fluidId == 0)
            {
                // No fluid at the carved cell — already carved.
                alreadyCorrectCount++;
                continue;
            }
            // Block id 0 on layer 2 empties the fluid layer only, leaving the solid block at the
            // cell alone.
            setBlock(0, pos, 2);
            recarvedCount++;
        }
        return new ReconcileReport(recarvedCount, unloadedSkipCount, alreadyCorrectCount);
    }

    /// <summary>
    /// World overload: reads each position's fluid layer (an unloaded chunk
    /// counts as skipped) and clears fluid at carved cells.
    /// </summary>
    /// <param name="positions">World positions saved by a previous <see cref="Save"/> call.</param>
    /// <param name="world">Server-side block accessor. Required.</param>
    public static ReconcileReport Reconcile(
        Vintagestory.API.MathTools.BlockPos[] positions,
        Vintagestory.API.Common.IBlockAccessor world)
    {
        if (world == null) throw new ArgumentNullException(nameof(world));

        // A missing chunk maps to -1 so the core overload counts it as an unloaded skip.
        return Reconcile(
            positions,
            pos => world.GetChunkAtBlockPos(pos) == null
                ? -1
                : world.GetBlock(pos, Vintagestory.API.Common.BlockLayersAccess.Fluid).BlockId,
            (fluidId, pos, layer) => world.SetBlock(fluidId, pos, layer));
    }

    /// <summary>
    /// Re-install the saved fluid over every carved cell with a nonzero fluid
    /// id, unconditionally.
    /// </summary>
    /// <param name="positions">Positions from the saved carve set (parallel with fluidIds).</param>
    /// <param name="fluidIds">Fluid block ids parallel to positions. Cells with 0 are skipped.</param>
    /// <param name="setBlock">Block placement callback (fluid block id, absolute world position, layer <c>2</c> = fluid layer). Server-only.</param>
    /// <returns>Count of cells that had a nonzero fluid id (the restore target count).</returns>
    public static int RestoreAll(
        Vintagestory.API.MathTools.BlockPos[] positions,
        int[] fluidIds,
        Action<int, Vintagestory.API.MathTools.BlockPos, int> setBlock)
    {
        if (positions == null) throw new ArgumentNullException(nameof(positions));
        if (fluidIds == null) throw new ArgumentNullException(nameof(fluidIds));
        if (setBlock == null) throw new ArgumentNullException(nameof(setBlock));
        if (positions.Length != fluidIds.Length)
        {
            throw new ArgumentException(
                $"positions.Length ({positions.Length}) != fluidIds.Length ({fluidIds.Length}); " +
                "carve set arrays must be parallel.",
                nameof(fluidIds));
        }

        int carvedCount = 0;
        for (int i = 0; i < positions.Length; i++)
        {
            int fluidId = fluidIds[i];
            // A 0 entry means the cell had no fluid when carved, so restoring would only write
            // air.
            if (fluidId == 0)
            {
                // No fluid recorded for this cell — nothing to restore.
                continue;
            }
            // Writes without reading the current fluid first, so anything placed at the cell since
            // is overwritten.
            setBlock(fluidId, positions[i], 2);
            carvedCount++;
        }
        return carvedCount;
    }

    /// <summary>
    /// World overload: re-install the saved fluid over every carved cell with a
    /// nonzero fluid id, unconditionally. Server-side only.
    /// </summary>
    public static int RestoreAll(
        Vintagestory.API.MathTools.BlockPos[] positions,
        int[] fluidIds,
        Vintagestory.API.Common.IBlockAccessor world)
    {
        if (world == null) throw new ArgumentNullException(nameof(world));

        return RestoreAll(
            positions,
            fluidIds,
            (fluidId, pos, layer) => world.SetBlock(fluidId, pos, layer));
    }
}
