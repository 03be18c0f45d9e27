/*
 * Supplies the timbersaw buff to the shared totem handler: Apply adds a woodMiningSpeedMul entry
 * from the config bonus, Remove deletes that same entry, and GetDrainCost prices each action.
 */
using RenteVo.Config;
using Vintagestory.API.Common.Entities;

namespace RenteVo.Totem;

// Timbersaw totem: Wood chopping speed (woodMiningSpeedMul stat), charged per block mined in its aura.
public class TimbersawEffect : TotemEffectHandler
{
    public override string TotemTypeId => "timbersaw";
    public override string DisplayName => "Timbersaw";
    public override string UnlockTier => "novice";

    /// <summary>
    /// The bonus is shown as a whole percentage, e.g. a bonus of 0.3 reads Wood chopping speed
    /// +30%.
    /// </summary>
    public override string GetBuffDescription(RitualConfig config)
        => $"Wood chopping speed +{config.TimbersawWoodSpeedBonus * 100f:F0}%";

    public override void Apply(Entity player, RitualConfig config)
        => player.Stats.Set("woodMiningSpeedMul", StatCategory, config.TimbersawWoodSpeedBonus, persistent: false);

    public override void Remove(Entity player)
        => player.Stats.Remove("woodMiningSpeedMul", StatCategory);

    /// <summary>
    /// Only BlockMined costs charge, at the same config rate Stoneshear uses, whatever block was
    /// mined.
    /// </summary>
    public override float GetDrainCost(TotemDrainAction action, RitualConfig config)
        => action == TotemDrainAction.BlockMined ? config.TotemDrainPerBlockMined : 0f;
}
