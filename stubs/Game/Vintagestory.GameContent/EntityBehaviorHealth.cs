// Plain stand-in for the game's health behaviour: the "health" watched tree with current, base and
// max health and the max health modifiers; damage lowers health, at zero the entity dies.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorHealth : EntityBehavior
    {
        public EntityBehaviorHealth(Entity entity) : base(entity) { }
        public override string PropertyName() => "health";
        ITreeAttribute HealthTree => entity.WatchedAttributes.GetOrAddTreeAttribute("health");

        public float Health { get => HealthTree.GetFloat("currenthealth"); set { HealthTree.SetFloat("currenthealth", value); entity.WatchedAttributes.MarkPathDirty("health"); } }
        public float BaseMaxHealth { get => HealthTree.GetFloat("basemaxhealth"); set { HealthTree.SetFloat("basemaxhealth", value); UpdateMaxHealth(); } }
        public float MaxHealth => HealthTree.GetFloat("maxhealth");

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            if (HealthTree.HasAttribute("basemaxhealth")) return;
            BaseMaxHealth = attributes["maxhealth"].AsFloat(20);
            Health = MaxHealth;
        }

        public void SetMaxHealthModifiers(string key, float value)
        {
            HealthTree.GetOrAddTreeAttribute("maxhealthmodifiers").SetFloat(key, value);
            UpdateMaxHealth();
        }

        public void UpdateMaxHealth()
        {
            float max = BaseMaxHealth;
            foreach (var kv in HealthTree.GetOrAddTreeAttribute("maxhealthmodifiers")) max += (float)kv.Value.GetValue();
            HealthTree.SetFloat("maxhealth", max);
            if (Health > max) Health = max;
            entity.WatchedAttributes.MarkPathDirty("health");
        }

        /// <summary>Listeners may change the damage taken, in turn.</summary>
        public event OnDamagedDelegate onDamaged;

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            if (onDamaged != null) foreach (OnDamagedDelegate d in onDamaged.GetInvocationList()) damage = d(damage, damageSource);
            // The game's behaviour raises health for EnumDamageType.Heal; here every damage type,
            // Heal included, lowers it.
            if (damage <= 0 || !entity.Alive) return;
            Health = Math.Max(0, Health - damage);
            // The game's behaviour writes no log line per hit; this stub does.
            entity.Api.Logger.Notification("{0} took {1:0.##} {2} damage, health {3:0.##}", entity.Code, damage, damageSource.Type, Health);
            if (Health <= 0) entity.Die(EnumDespawnReason.Death, damageSource);
        }

        public override void OnEntityRevive() => Health = MaxHealth;
    }
}
