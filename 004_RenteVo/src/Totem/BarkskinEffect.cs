/*
 * Gives the barkskin totem its buff by setting two non-persistent stats on the entity in Apply and
 * deleting the same keys in Remove, both under the handler's StatCategory. BarkskinDamageHandler
 * reads the flat-reduction stat on every hit and lowers the damage by it, down to a configured
 * floor. Aura drain is charged only for hits received.
 */
using System.Collections.Generic;
using RenteVo.Config;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Totem;

// Barkskin totem: flat damage reduction plus an armor durability stat buff

public class BarkskinEffect : TotemEffectHandler
{
    public override string TotemTypeId => "barkskin";
    public override string DisplayName => "Barkskin";
    public override string UnlockTier => "novice";

    /// <summary>
    /// BarkskinDamageHandler looks this key up through GetBlended on every hit, and any result of
    /// zero or less there leaves the damage unchanged.
    /// </summary>
    public const string STAT_FLAT_DR = "raFlatDamageReduction";

    public override string GetBuffDescription(RitualConfig config)
        => $"Damage reduction +{config.BarkskinFlatDamageReduction:F1}";

    public override void Apply(Entity player, RitualConfig config)
    {
        if (RenteVoModSystem.Config.VerboseLogging)
            (player.Api as ICoreServerAPI)?.Logger.Notification(
                $"[RA Totem] BarkskinEffect.Apply: buffing {STAT_FLAT_DR} +{config.BarkskinFlatDamageReduction} HP and armorDurabilityLoss for {player.GetName()}");
        // Remove deletes both stats by the same key and StatCategory, so a change to either one
        // here must also be made there.
        player.Stats.Set(
            STAT_FLAT_DR,
            StatCategory,
            config.BarkskinFlatDamageReduction,
            persistent: false
        );
        player.Stats.Set(
            "armorDurabilityLoss",
            StatCategory,
            config.BarkskinArmorDurabilityBonus,
            persistent: false
        );
    }

    public override void Remove(Entity player)
    {
        if (RenteVoModSystem.Config.VerboseLogging)
            (player.Api as ICoreServerAPI)?.Logger.Notification($"[RA Totem] BarkskinEffect.Remove: removing {STAT_FLAT_DR} and armorDurabilityLoss buffs from {player.GetName()}");
        player.Stats.Remove(STAT_FLAT_DR, StatCategory);
        player.Stats.Remove("armorDurabilityLoss", StatCategory);
    }
    
    /// <summary>
    /// Every action other than HitReceived costs 0, so this totem's aura is drained only when the
    /// damage handler reports a hit.
    /// </summary>
    public override float GetDrainCost(TotemDrainAction action, RitualConfig config)
    {
        // Only drains per-hit; no passive ticking.
        return action switch
        {
            TotemDrainAction.HitReceived => config.TotemDrainPerHitReceived,
            _ => 0f
        };
    }
}
