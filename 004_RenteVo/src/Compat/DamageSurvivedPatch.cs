using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Compat;

/// <summary>
/// Fires OnPlayerDamageSurvived when a server-side player's ReceiveDamage damages health
/// but leaves them alive, passing the post-damage health and max health.
/// </summary>
// Harmony Postfix against vanilla Entity.ReceiveDamage; needs the post-damage health read, installed via the optional installer below.
[HarmonyPatch(typeof(Entity), "ReceiveDamage")]
public static class DamageSurvivedPatch
{
    // (player, damage, source, victimHealth, victimMaxHealth) — living survivors only.
    public static event Action<IServerPlayer, float, DamageSource, float, float>? OnPlayerDamageSurvived;

    /// <summary>
    /// Postfix so that health already reflects the damage when it is read.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(Entity __instance, bool __result, DamageSource damageSource, float damage)
    {
        // A false result means the damage was not applied, so nothing is reported.
        if (!__result) return;
        if (__instance is not EntityPlayer eplayer) return;

        IWorldAccessor? world = __instance.World;
        // Entity.ReceiveDamage also runs on clients; only server calls fire the event.
        if (world?.Side != EnumAppSide.Server) return;

        if (eplayer.Player is not IServerPlayer sPlayer) return;

        EntityBehaviorHealth? healthBehavior = __instance.GetBehavior<EntityBehaviorHealth>();
        if (healthBehavior == null) return;

        // Both values are read after the damage, so the event reports the remaining health, not
        // the health before the hit.
        float victimHealth = healthBehavior.Health;
        float victimMaxHealth = healthBehavior.MaxHealth;
        // Zero or below is treated as dying, so lethal hits never raise the survive event.
        if (victimHealth <= 0) return; // dying / dead — not a survivor

        OnPlayerDamageSurvived?.Invoke(sPlayer, damage, damageSource, victimHealth, victimMaxHealth);
    }
}

/// <summary>
/// Install/uninstall facade so ModSystems don't reference the Harmony processor class.
/// </summary>
public static class DamageSurvivedInstaller
{
    /// <summary>
    /// Own id so the damage hook can be removed alone.
    /// </summary>
    private const string HarmonyId = "rentevo.damagesurvived";
    private static Harmony? harmony;

    public static void Install()
    {
        if (harmony != null) return;
        harmony = new Harmony(HarmonyId);
        harmony.CreateClassProcessor(typeof(DamageSurvivedPatch)).Patch();
    }
    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
