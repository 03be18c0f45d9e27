using System;
using System.Diagnostics.CodeAnalysis;
using RenteVo.Config;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Totem;

public class BarkskinDamageHandler
{
    private readonly ICoreServerAPI sapi;
    private readonly TotemAuraRegistry? auraRegistry;

    /// <summary>
    /// Incremented once per hit that has the flat-DR buff applied.
    /// </summary>
    public long Diag_BarkskinDrApplied;

    public BarkskinDamageHandler(ICoreServerAPI sapi, TotemAuraRegistry? auraRegistry = null)
    {
        this.sapi = sapi;
        this.auraRegistry = auraRegistry;
        // Handlers attached in the constructor are detached only by Dispose.
        sapi.Event.PlayerJoin += OnPlayerJoin;
        sapi.Event.PlayerDisconnect += OnPlayerDisconnect;

        // Subscribe for already-online players
        foreach (IPlayer player in sapi.World.AllOnlinePlayers)
        {
            // Players already online at construction never raise PlayerJoin, so they are
            // subscribed here; a non-server player casts to null and is skipped.
            SubscribeOnDamaged(player as IServerPlayer);
        }
    }

    public void Dispose()
    {
        sapi.Event.PlayerJoin -= OnPlayerJoin;
        sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
    }

    private void OnPlayerJoin(IServerPlayer player)
    {
        SubscribeOnDamaged(player);
    }

    private void OnPlayerDisconnect(IServerPlayer player)
    {
    }

    private void SubscribeOnDamaged(IServerPlayer? player)
    {
        if (player?.Entity == null) return;

        var healthBehavior = player.Entity.GetBehavior<EntityBehaviorHealth>();
        if (healthBehavior == null) return;

        // The lambda captures the player, so each damage callback drains that player's aura.
        healthBehavior.onDamaged += (damage, dmgSource) => OnPlayerDamaged(player, damage, dmgSource);
    }

    private float OnPlayerDamaged(IServerPlayer player, float damage, DamageSource dmgSource)
    {
        // Drain the aura once per damage event, before the DR computation below.
        auraRegistry?.TryDrainForAction(player, TotemDrainAction.HitReceived);

        // Zero or negative means no Barkskin buff is active, and the damage passes through
        // unchanged; the drain above has already happened either way.
        float drAmount = player.Entity.Stats.GetBlended(BarkskinEffect.STAT_FLAT_DR);
        if (drAmount <= 0f) return damage; // No DR buff, use vanilla mitigation

        // Apply flat DR: reduce damage by drAmount, but enforce minimum floor
        float minDamageFloor = RenteVoModSystem.Config?.BarkskinMinDamageFloor ?? 1.0f;
        float drAmountDamage = damage - drAmount;
        // The floor never raises damage above the incoming hit: 5 damage, 10 DR, floor 1 gives 1;
        // 0.4 damage with floor 1 stays 0.4.
        if (drAmountDamage < minDamageFloor)
        {
            drAmountDamage = Math.Min(damage, minDamageFloor);
        }

        // Count every hit that has the flat DR applied.
        Diag_BarkskinDrApplied++;

        // Logging is limited by the budget; the counter above still counts every hit.
        if (RenteVoModSystem.Config?.VerboseLogging == true) // announce-then-silence per trace
        {
            // Verdicts other than Emit and Announce write nothing.
            switch (_drTraceBudget.Next())
            {
                case LogVerdict.Emit:
                    ModLog.Debug(sapi.Logger,
                        $"[RA:totem/barkskin] DR applied, dmg {damage:F1} -> {drAmountDamage:F1} (reduction={drAmount:F1}, floor={minDamageFloor:F1}) " +
                        $"for {player.PlayerName}");
                    break;
                case LogVerdict.Announce:
                    ModLog.Debug(sapi.Logger,
                        $"[RA:totem/barkskin] DR trace budget of {_drTraceBudget.Budget} " +
                        "lines spent; mitigation continues unchanged and further applications are counted only in Diag_BarkskinDrApplied.");
                    break;
            }
        }

        return drAmountDamage;
    }

    // Announce-then-silence budget for the mitigation trace under VerboseLogging.
    private readonly LogBudget _drTraceBudget = new LogBudget(15, 1000L);
}
