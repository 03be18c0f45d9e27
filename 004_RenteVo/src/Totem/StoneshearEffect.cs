/*
 * Supplies the stoneshear buff to the shared totem handler: Apply adds a miningSpeedMul entry from
 * the config bonus, Remove deletes that same entry, and GetDrainCost prices each action.
 */
using RenteVo.Config;
using Vintagestory.API.Common.Entities;

namespace RenteVo.Totem;

// Stoneshear totem: Stone mining speed (miningSpeedMul stat), charged per block mined in its aura.
public class StoneshearEffect : TotemEffectHandler
{
    public override string TotemTypeId => "stoneshear";
    public override string DisplayName => "Stoneshear";
    public override string UnlockTier => "novice";

    /// <summary>
    /// The bonus is shown as a whole percentage, e.g. a bonus of 0.25 reads Stone mining speed
    /// +25%.
    /// </summary>
    public override string GetBuffDescription(RitualConfig config)
        => $"Stone mining speed +{config.StoneshearMiningSpeedBonus * 100f:F0}%";

    public override void Apply(Entity player, RitualConfig config)
        => player.Stats.Set("miningSpeedMul", StatCategory, config.StoneshearMiningSpeedBonus, persistent: false);

    public override void Remove(Entity player)
        => player.Stats.Remove("miningSpeedMul", StatCategory);

    /// <summary>
    /// Only BlockMined costs charge, at the same config rate Timbersaw uses, whatever block was
    /// mined.
    /// </summary>
    public override float GetDrainCost(TotemDrainAction action, RitualConfig config)
        => action == TotemDrainAction.BlockMined ? config.TotemDrainPerBlockMined : 0f;
}
