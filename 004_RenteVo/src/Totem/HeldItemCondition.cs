using System;
using Vintagestory.API.Common;

namespace RenteVo.Totem;

/// <summary>
/// Checks what item the player is holding by comparing the first segment of its code
/// (case-insensitive).
///
/// Usage: new HeldItemCondition { RequiredFirstCode = "game:gear-temporal" }
/// </summary>
public sealed class HeldItemCondition : IJourneyCondition
{
    /// <summary>
    /// The required first segment of the held item code.
    /// </summary>
    public string RequiredFirstCode { get; init; } = "";

    /// <summary>
    /// The held item's first code segment must equal RequiredFirstCode exactly apart from case; no
    /// partial or prefix matching.
    /// </summary>
    public ConditionResult Evaluate(JourneyEvalContext ctx)
    {
        string desc = $"Holding item type '{RequiredFirstCode}'";

        // A null first code means an empty hand, which fails before any comparison.
        if (ctx.HeldItemFirstCode is null)
        {
            return new(false, desc, "player is empty-handed");
        }

        // With the default empty RequiredFirstCode, any held item fails unless its first code is
        // also empty.
        if (!string.Equals(ctx.HeldItemFirstCode, RequiredFirstCode, StringComparison.OrdinalIgnoreCase))
        {
            return new(false, desc, $"player is holding '{ctx.HeldItemCode}' (first code: '{ctx.HeldItemFirstCode}')");
        }

        return new(true, desc);
    }
}
