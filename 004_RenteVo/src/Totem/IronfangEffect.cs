/*
 * Supplies the ironfang buff to the shared totem handler: Apply adds a meleeWeaponsDamage entry
 * from the config bonus, Remove deletes that same entry, and GetDrainCost prices each action.
 */
using RenteVo.Config;
using Vintagestory.API.Common.Entities;

namespace RenteVo.Totem;

// Ironfang totem: Melee damage (meleeWeaponsDamage stat), charged per melee swing in its aura.
public class IronfangEffect : TotemEffectHandler
{
    public override string TotemTypeId => "ironfang";
    public override string DisplayName => "Ironfang";
    public override string UnlockTier => "novice";

    /// <summary>
    /// The bonus is shown as a whole percentage, e.g. a bonus of 0.15 reads Melee damage +15%.
    /// </summary>
    public override string GetBuffDescription(RitualConfig config)
        => $"Melee damage +{config.IronfangMeleeDamageBonus * 100f:F0}%";

    public override void Apply(Entity player, RitualConfig config)
        => player.Stats.Set("meleeWeaponsDamage", StatCategory, config.IronfangMeleeDamageBonus, persistent: false);

    public override void Remove(Entity player)
        => player.Stats.Remove("meleeWeaponsDamage", StatCategory);

    /// <summary>
    /// Every action other than a melee swing costs 0.
    /// </summary>
    public override float GetDrainCost(TotemDrainAction action, RitualConfig config)
        => action == TotemDrainAction.MeleeSwing ? config.TotemDrainPerMeleeSwing : 0f;
}
