/*
 * Turns a completed bow draw into a server-side notification. The Harmony postfix on
 * ItemBow.OnHeldInteractStop drops client calls, cancelled aims, short draws and non-player
 * shooters. It then counts the shot and, when verbose logging is on, logs within a budget. Last,
 * it raises OnPlayerBowShot for subscribers. BowShotInstaller applies this patch under its own
 * Harmony id and stores the logger the postfix reads.
 */
using System;
using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Compat
{
    [HarmonyPatch(typeof(ItemBow), "OnHeldInteractStop")]
    public static class BowShotPatch
    {
        /// <summary>
        /// Counts every shot that passes the filters, whether or not it was logged.
        /// </summary>
        public static long Diag_BowShotsAttributed;

        public static event Action<IServerPlayer> OnPlayerBowShot;

        [HarmonyPostfix]
        public static void Postfix(ItemBow __instance, float secondsUsed, ItemSlot slot, EntityAgent byEntity)
        {
            if (byEntity.World.Side != EnumAppSide.Server)
            {
                return;
            }
            // An aimingCancel attribute of 1 ends the check without counting a shot.
            if (byEntity.Attributes.GetInt("aimingCancel", 0) == 1)
            {
                return;
            }
            // Draws held under 0.65 seconds are ignored. A release at 0.5 s is dropped and one at
            // 0.7 s is counted.
            if (secondsUsed < 0.65f)
            {
                return;
            }
            if (!(byEntity is EntityPlayer entityPlayer))
            {
                return;
            }
            if (!(entityPlayer.Player is IServerPlayer player))
            {
                return;
            }

            Diag_BowShotsAttributed++;

            if (RenteVoModSystem.Config?.VerboseLogging ?? false)
            {
                // Logger stays null unless Install was given one, and then nothing is logged.
                ILogger logger = BowShotInstaller.Logger;
                if (logger != null)
                {
                    // The budget's verdict chooses the output. Emit logs this shot, Announce logs
                    // that the budget is spent, and any other verdict logs nothing.
                    switch (BowTraceBudget.Next())
                    {
                        case LogVerdict.Emit:
                            ModLog.Debug(logger, "[RA:totem/bowshot] ranged shot detected, player=" + player.PlayerName);
                            break;
                        case LogVerdict.Announce:
                            ModLog.Debug(logger, $"[RA:totem/bowshot] budget of {BowTraceBudget.Budget} lines " + "spent; further shots counted only in Diag_BowShotsAttributed.");
                            break;
                    }
                }
            }

            OnPlayerBowShot?.Invoke(player);
        }

        private static readonly LogBudget BowTraceBudget = new LogBudget(10, 1000L);
    }

    public static class BowShotInstaller
    {
        private const string HarmonyId = "rentevo.bowshot";

        private static Harmony harmony;

        public static ILogger Logger { get; private set; }

        public static void Install(ILogger logger = null)
        {
            // A second Install returns at once, so the first logger and patch are kept.
            if (harmony != null)
            {
                return;
            }
            Logger = logger;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(BowShotPatch)).Patch();
        }

        public static void Uninstall()
        {
            // Removes only the patches made under this id. Clearing the field lets a later Install
            // patch again.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
