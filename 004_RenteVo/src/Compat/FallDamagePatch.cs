/*
 * Raises OnPlayerFallDamage after Entity.ReceiveDamage reports that fall damage was applied to an
 * entity whose player is a server player. Other damage sources, rejected hits, non-player entities
 * and client-side players are ignored.
 */
using System;
using HarmonyLib;
using RenteVo.Systems.Probes;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Compat;

[HarmonyPatch(typeof(Entity), "ReceiveDamage")]
public static class FallDamagePatch
{

    public static event Action<IServerPlayer, float>? OnPlayerFallDamage;

    [HarmonyPostfix]
    public static void Postfix(Entity __instance, bool __result, DamageSource damageSource, float damage)
    {
        if (!__result) return;
        if (damageSource.Source != EnumDamageSource.Fall) return;

        var player = __instance as EntityPlayer;
        if (player == null) return;

        var sp = player.Player as IServerPlayer;
        if (sp == null) return;

        OnPlayerFallDamage?.Invoke(sp, damage);
    }
}
