/*
 * Server-only system that every 500 ms checks the active hotbar item of each online non-creative
 * player. When that item is a gardario jar or preserved can, the system first runs that block's
 * hot-safety check. If the item is still above the too-hot-to-touch temperature and the offhand
 * holds a heat-resistant item, the player is charged once for that stack. Canning tongs lose
 * durability, while any other heat-resistant item goes through the block's slip check.
 * lastChargedStack keeps the last charged stack per player UID so that the same stack is not
 * charged again each tick.
 */
using System.Collections.Generic;
using GardaRio.Blocks;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace GardaRio.Systems
{
    public class ModSystemJarBreakOnWrongTongs : ModSystem
    {
        private const float ScanIntervalMs = 500f;

        private ICoreServerAPI sapi;
        /// <summary>
        /// Keyed by PlayerUID and cleared for a player when they disconnect.
        /// </summary>
        private readonly Dictionary<string, ItemStack> lastChargedStack = new();

        public override bool ShouldLoad(EnumAppSide forSide)
            => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            this.sapi = api;

            api.Event.RegisterGameTickListener(OnServerTick, (int)ScanIntervalMs);
            api.Event.PlayerDisconnect += OnPlayerDisconnect;
        }

        private void OnPlayerDisconnect(IServerPlayer byPlayer)
        {
            lastChargedStack.Remove(byPlayer.PlayerUID);
        }


        private void OnServerTick(float dt)
        {
            foreach (IPlayer player in sapi.World.AllOnlinePlayers)
            {
                if (player is not IServerPlayer sp) { continue; }
                if (sp.WorldData.CurrentGameMode == EnumGameMode.Creative) { continue; }

                ItemSlot activeSlot = sp.InventoryManager.ActiveHotbarSlot;
                if (activeSlot?.Itemstack == null) { continue; }

                var col = activeSlot.Itemstack.Collectible;
                if (col?.Code?.Domain != "gardario") { continue; }

                bool isJar = col is BlockJar;
                bool isCan = col is BlockPreservedCan;
                if (!isJar && !isCan) { continue; }

                // The safety check runs before the temperature test, so it applies even to cool
                // stacks. mainStack is read after the check, and if the slot has been emptied, the
                // player is skipped.
                if (isJar) BlockJar.EnforceHotJarSafety(sapi.World, activeSlot, sp);
                else BlockPreservedCan.EnforceHotCanSafety(sapi.World, activeSlot, sp);

                var mainStack = activeSlot.Itemstack;
                if (mainStack?.Collectible == null) { continue; }

                var curTemp = mainStack.Collectible.GetTemperature(sapi.World, mainStack);
                if (curTemp <= GlobalConstants.TooHotToTouchTemperature) { continue; }

                var offhand = sp.InventoryManager.OffhandHotbarSlot;
                // An empty offhand, or an offhand item without a true heatResistant attribute,
                // skips the charge.
                if (offhand?.Itemstack?.Collectible?.Attributes?.IsTrue("heatResistant") != true) { continue; }

                bool offhandIsTongs = offhand.Itemstack.Collectible is not null
                                       && offhand.Itemstack.Collectible is ItemCanningTongs;

                var uid = sp.PlayerUID;
                // Holding the same hot jar across ticks charges it only once, not every 500 ms.
                if (lastChargedStack.TryGetValue(uid, out var last) && last == mainStack) { continue; }

                if (offhandIsTongs)
                    (offhand.Itemstack.Collectible as ItemCanningTongs)
                        ?.OnHotJarHandled(sapi.World, sp.Entity, offhand);
                else
                {
                    // Non-canning tongs get the slip check instead of a durability cost.
                    if (isJar) BlockJar.TryVanillaTongsSlipOnPickup(sapi.World, activeSlot, sp);
                    else BlockPreservedCan.TryVanillaTongsSlipOnPickup(sapi.World, activeSlot, sp);
                }

                // Recorded after either branch, so a slip check also counts as this stack's single
                // charge.
                lastChargedStack[uid] = mainStack;
            }
        }
    }
}
