using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Compat;

/// <summary>
/// Shared helpers for interpreting vanilla ReceiveDamage events on the server side.
/// </summary>
public static class DamageAttribution
{
    /// <summary>
    /// Returns the player that is the source entity of the damage event, or null if the
    /// damage source kind doesn't match or the player damaged itself.
    /// </summary>
    public static EntityPlayer? GetDirectPlayerAttacker(DamageSource? damageSource, Entity? target)
    {
        // Only Player or Internal source kinds are considered; every other kind yields null even
        // when a player entity is attached.
        if (damageSource == null) return null;
        if (damageSource.Source != EnumDamageSource.Player &&
            damageSource.Source != EnumDamageSource.Internal) return null;

        // Any other source entity returns null, a non-player creature included.
        if (damageSource.SourceEntity is not EntityPlayer player) return null;
        // Compared by reference: a player hitting themselves is excluded.
        if (target != null && player == target) return null; // self-damage never counts
        return player;
    }
}
