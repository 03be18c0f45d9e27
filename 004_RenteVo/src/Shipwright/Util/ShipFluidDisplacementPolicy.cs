using System;
using System.Collections.Generic;
using RenteVo.Idol;

namespace RenteVo.Shipwright.Util;

/// <summary>
/// Decides whether a ship block entity displaces world fluid. Pure helper
/// class — tests the gate logic WITHOUT a server.
///
/// <para>
/// Oar anchors and blocks belonging to a non-displacing multiblock refuse
/// displacement; everything else displaces.
/// </para>
/// </summary>
public static class ShipFluidDisplacementPolicy
{
    /// <summary>
    /// Returns <c>false</c> for oar anchors and for blocks whose multiblock
    /// subcomponent names a non-displacing multiblock; <c>true</c> otherwise.
    /// </summary>
    public static bool DisplacesWorldFluid(Vintagestory.API.Common.BlockEntity be)
    {
        // Null BE = the verifier's "eligibility only" path. Treat as displacing.
        if (be == null) return true;

        // Explicit oar anchor exemption.
        if (be is Fixtures.BlockEntityOarAnchor)
            return false;

        // Multiblock-level tags live on the BEH rather than the fixture block.
        var beh = be.GetBehavior<BEBehaviorMultiblockSubcomponent>();
        // Blocks outside a multiblock, or with an empty template id, fall through to displacing.
        if (beh != null && !string.IsNullOrEmpty(beh.MultiblockTemplateId))
        {
            // NonDisplacingMultiblockIds — oar multiblocks refuse displacement.
            if (NonDisplacingMultiblockIds.Contains(beh.MultiblockTemplateId))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Non-displacing multiblock ids, HashSet with <see cref="StringComparer.Ordinal"/>.
    /// Case-sensitive by design.
    /// </summary>
    private static readonly HashSet<string> NonDisplacingMultiblockIds =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "shipwright-oars"
        };

    /// <summary>
    /// Returns <c>true</c> if <paramref name="multiblockId"/> is in the
    /// non-displacing list.
    /// </summary>
    public static bool IsNonDisplacingMultiblockId(string? multiblockId)
    {
        // Null and empty ids return false before the lookup, since HashSet.Contains would throw on
        // null.
        return !string.IsNullOrEmpty(multiblockId) && NonDisplacingMultiblockIds.Contains(multiblockId);
    }
}
