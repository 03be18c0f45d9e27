/*
 * Handles each fall reported by FallDamagePatch.OnPlayerFallDamage. When the damage reaches the
 * configured minimum, it rolls once against the configured chance. On success, it asks
 * ClueAcquisitionService for a clue from the fall-damage pool at the player's position, then
 * notifies or logs the outcome. The event is static, so the subscription made in the constructor
 * ends only when Dispose removes it.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using RenteVo.Compat;
using RenteVo.Config;
using RenteVo.Util;

namespace RenteVo.Systems
{
    /// <summary>
    /// Grants clue scrolls to players who take significant fall damage.
    /// Gated on a configurable damage threshold so it only fires for real
    /// falls rather than every ankle-height jump.
    /// </summary>
    public class FallDamageClueHandler
    {
        private readonly ICoreServerAPI sapi;
        private readonly RitualConfig config;
        private readonly ClueAcquisitionService acquisitionService;
        private readonly Random rng;

        public FallDamageClueHandler(
            ICoreServerAPI sapi,
            RitualConfig config,
            ClueAcquisitionService acquisitionService)
        {
            this.sapi = sapi;
            this.config = config;
            this.acquisitionService = acquisitionService;
            rng = sapi.World.Rand ?? new Random();
            FallDamagePatch.OnPlayerFallDamage += OnPlayerFallDamage;
        }

        public void Dispose()
        {
            FallDamagePatch.OnPlayerFallDamage -= OnPlayerFallDamage;
        }

        private void OnPlayerFallDamage(IServerPlayer player, float damage)
        {
            // A zero or negative chance disables the handler before any logging or rolling.
            if (config.FallDamageDropChance <= 0f) return;
            // The threshold is inclusive: with a minimum of 4, damage 4.0 rolls and 3.9 returns.
            if (damage < config.FallDamageMinDamage) return;

            ModLog.Debug(sapi.Logger,
                $"[FallDamage] {player.PlayerName} " +
                $"took {damage:F1} fall damage (threshold: " +
                $"{config.FallDamageMinDamage}). Rolling drop...");

            double roll = rng.NextDouble();
            // NextDouble returns values in [0, 1), so a chance of 0.1 passes about one qualifying
            // fall in ten.
            if (roll >= config.FallDamageDropChance)
            {
                ModLog.Debug(sapi.Logger,
                    $"[FallDamage] {player.PlayerName} " +
                    $"roll {roll:F4} >= chance " +
                    $"{config.FallDamageDropChance}.");
                return;
            }

            ModLog.Debug(sapi.Logger,
                $"[FallDamage] Roll passed ({roll:F4}). " +
                $"Calling TryGrantClue for '{player.PlayerName}'...");

            // The entity is cast to EntityPlayer, and its current position becomes the spawn point
            // passed to TryGrantClue.
            Vintagestory.API.MathTools.Vec3d spawnPos =
                ((EntityPlayer)player.Entity).Pos.XYZ;

            // A non-null result names the spawned clue and is echoed in the drop log.
            string? granted = acquisitionService.TryGrantClue(
                player, config.FallDamageDropClueTag, spawnPos);

            if (granted != null)
            {
                // Notify the player their reckless fall paid off.
                player.SendMessage(
                    GlobalConstants.GeneralChatGroup,
                    Lang.Get("rentevo:fall-damage-drop"),
                    EnumChatType.Notification);

                if (config.LogDropRolls)
                    sapi.Logger.Notification(
                        $"[RenteVo] Fall damage drop: " +
                        $"{player.PlayerName} took {damage:F1} fall damage " +
                        $"-- spawned clue '{granted}'.");
            }
            else
            {
                // Roll passed but no clue was granted -- log so ops can
                // diagnose pool/cooldown issues without reproducing a fall.
                ModLog.Debug(sapi.Logger,
                    $"[FallDamage] TryGrantClue " +
                    $"returned null for '{player.PlayerName}' " +
                    $"(pool='{config.FallDamageDropClueTag}'). " +
                    $"Pool exhausted or on cooldown.");
            }
        }
    }
}
