/*
 * Defines what every totem kind must supply: its identity strings, a buff description, and hooks
 * that apply or remove its effect on a player entity. Each kind gets its own stat category, and
 * drain costs per player action are read from the ritual config.
 */
using RenteVo.Config;
using Vintagestory.API.Common.Entities;

namespace RenteVo.Totem
{
    public abstract class TotemEffectHandler
    {
        protected const string STAT_CATEGORY_PREFIX = "ra-totem-";
        public abstract string TotemTypeId { get; }
        public abstract string DisplayName { get; }
        public abstract string UnlockTier { get; }
        /// <summary>
        /// For a TotemTypeId of "wolf", this yields "ra-totem-wolf", so each totem kind's stat
        /// changes stay separate from every other kind's.
        /// </summary>
        public string StatCategory => STAT_CATEGORY_PREFIX + TotemTypeId;
        public abstract string GetBuffDescription(RitualConfig config);
        public abstract void Apply(Entity player, RitualConfig config);
        public abstract void Remove(Entity player);
        /// <summary>
        /// Any action not listed falls to the default arm and costs nothing. Subclasses may
        /// override this to change or scale costs.
        /// </summary>
        public virtual float GetDrainCost(TotemDrainAction action, RitualConfig config)
        {
            return action switch
            {
                TotemDrainAction.MeleeSwing  => config.TotemDrainPerMeleeSwing,
                TotemDrainAction.BlockMined  => config.TotemDrainPerBlockMined,
                TotemDrainAction.HitReceived => config.TotemDrainPerHitReceived,
                TotemDrainAction.RangedShot  => config.TotemDrainPerRangedShot,
                _                             => 0f,
            };
        }
    }
}
