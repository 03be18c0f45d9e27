/*
 * Supplies the fletchwind buff to the shared totem handler: Apply adds a rangedWeaponsSpeed entry
 * from the config bonus, Remove deletes that same entry, and GetDrainCost prices each action.
 */
using RenteVo.Config;
using Vintagestory.API.Common.Entities;

namespace RenteVo.Totem;

// Fletchwind totem: Bow draw speed (rangedWeaponsSpeed stat), charged per ranged shot in its aura.
public class FletchwindEffect : TotemEffectHandler
{
    public override string TotemTypeId => "fletchwind";
    public override string DisplayName => "Fletchwind";
    public override string UnlockTier => "novice";

    /// <summary>
    /// The bonus is shown as a whole percentage, e.g. a bonus of 0.2 reads Bow draw speed +20%.
    /// </summary>
    public override string GetBuffDescription(RitualConfig config)
        => $"Bow draw speed +{config.FletchwindBowSpeedBonus * 100f:F0}%";

    public override void Apply(Entity player, RitualConfig config)
        => player.Stats.Set("rangedWeaponsSpeed", StatCategory, config.FletchwindBowSpeedBonus, persistent: false);

    public override void Remove(Entity player)
        => player.Stats.Remove("rangedWeaponsSpeed", StatCategory);

    /// <summary>
    /// Every action other than a ranged shot costs 0.
    /// </summary>
    public override float GetDrainCost(TotemDrainAction action, RitualConfig config)
        => action == TotemDrainAction.RangedShot ? config.TotemDrainPerRangedShot : 0f;
}
