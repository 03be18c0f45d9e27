/*
 * Every two seconds, checks each living online player's depth below sea level and rounds it down
 * to a multiple of the configured interval. When that milestone is deeper than the player's
 * recorded best, it stores the new milestone and rolls once for a clue from the configured pool.
 * The best milestone for each player lives in player mod data. A cache mirrors it: it is filled at
 * construction and on join, and the entry is dropped on leave.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using RenteVo.Config;
using RenteVo.Util;

namespace RenteVo.Systems
{
    public class DepthMilestoneHandler
    {
        private readonly ICoreServerAPI sapi;
        private readonly RitualConfig config;
        private readonly ClueAcquisitionService acquisitionService;
        private readonly Random rng;
        private long tickListenerId;
        /// <summary>
        /// Player mod data key holding the deepest milestone as the four bytes produced by
        /// BitConverter.
        /// </summary>
        private const string MODDATA_KEY = "ra_deepestMilestone";
        /// <summary>
        /// Maps PlayerUID to the deepest recorded milestone in blocks; int.MaxValue marks a player
        /// with none recorded yet.
        /// </summary>
        private readonly Dictionary<string, int> deepestMilestoneCache = new Dictionary<string, int>();

        public DepthMilestoneHandler(
            ICoreServerAPI sapi,
            RitualConfig config,
            ClueAcquisitionService acquisitionService)
        {
            this.sapi = sapi;
            this.config = config;
            this.acquisitionService = acquisitionService;
            rng = sapi.World.Rand ?? new Random();
            // The returned listener id is kept so Dispose can unregister the tick.
            tickListenerId = sapi.Event.RegisterGameTickListener(OnTick, 2000);
            sapi.Event.PlayerJoin += OnPlayerJoin;
            sapi.Event.PlayerLeave += OnPlayerLeave;
            // Players already online when the handler is built never raise a join event, so their
            // milestones are loaded here.
            foreach (var p in sapi.World.AllOnlinePlayers)
            {
                if (p is IServerPlayer sp)
                    CacheDeepestMilestone(sp);
            }
        }

        public void Dispose()
        {
            sapi.Event.UnregisterGameTickListener(tickListenerId);
            sapi.Event.PlayerJoin -= OnPlayerJoin;
            sapi.Event.PlayerLeave -= OnPlayerLeave;
            deepestMilestoneCache.Clear();
        }

        private void OnPlayerJoin(IServerPlayer player)
        {
            CacheDeepestMilestone(player);
        }

        private void OnPlayerLeave(IServerPlayer player)
        {
            deepestMilestoneCache.Remove(player.PlayerUID);
        }

        private void CacheDeepestMilestone(IServerPlayer player)
        {
            byte[] data = player.WorldData.GetModdata(MODDATA_KEY);
            // Missing data, or data shorter than four bytes, leaves the int.MaxValue sentinel, so
            // the player's first milestone is always recorded.
            int deepest = int.MaxValue;
            if (data != null && data.Length >= 4)
            {
                deepest = BitConverter.ToInt32(data, 0);
            }
            deepestMilestoneCache[player.PlayerUID] = deepest;
        }

        private void PersistDeepestMilestone(IServerPlayer player, int milestone)
        {
            // Cache and mod data are written together so the record survives a rejoin, where
            // CacheDeepestMilestone reads it back.
            deepestMilestoneCache[player.PlayerUID] = milestone;
            player.WorldData.SetModdata(MODDATA_KEY, BitConverter.GetBytes(milestone));
        }

        private void OnTick(float dt)
        {
            if (config.DepthMilestoneDropChance <= 0f) return;
            // A zero or negative interval would divide by zero in the milestone calculation, so it
            // disables the feature.
            if (config.DepthMilestoneInterval <= 0) return;

            int seaLevel = sapi.World.SeaLevel;

            foreach (var p in sapi.World.AllOnlinePlayers)
            {
                if (p is not IServerPlayer player) continue;
                if (player.Entity == null || !player.Entity.Alive) continue;

                // The cast truncates toward zero, so Y 63.9 counts as 63.
                int playerY = (int)player.Entity.Pos.Y;
                int blocksBelow = seaLevel - playerY;
                if (blocksBelow <= 0) continue;

                // Integer division rounds down to a multiple of the interval: sea level 110, Y 63
                // and interval 20 give 47 blocks below and milestone 40.
                int milestone = (blocksBelow / config.DepthMilestoneInterval)
                                * config.DepthMilestoneInterval;
                // Depths shallower than one interval give milestone 0 and are ignored.
                if (milestone <= 0) continue;

                if (!deepestMilestoneCache.TryGetValue(player.PlayerUID, out int deepest))
                    deepest = int.MaxValue;  // Not found - treat as no previous milestone so it gets set
                // Skips unless strictly deeper than the record; the sentinel test lets any first
                // milestone through.
                if (milestone <= deepest && deepest != int.MaxValue) continue;

                // Strictly deeper than ever before (or first recorded milestone).
                // Record it FIRST, before any drop roll, so repeated mining in place
                // never re-rolls for this milestone.
                PersistDeepestMilestone(player, milestone);

                bool verbose = config.VerboseLogging;
                if (verbose)
                    ModLog.Debug(sapi.Logger,
                        $"[DepthMilestone] {player.PlayerName} " +
                        $"reached new depth milestone: {milestone} blocks " +
                        $"below sea level (Y={playerY}). Rolling drop...");

                // One roll per milestone -- only when a new record is claimed.
                double roll = rng.NextDouble();
                // NextDouble returns values in [0, 1), so a chance of 0.25 grants on rolls below
                // 0.25, and a chance of 1 or more always passes.
                if (roll >= config.DepthMilestoneDropChance)
                {
                    if (verbose)
                        ModLog.Debug(sapi.Logger,
                            $"[DepthMilestone] {player.PlayerName} " +
                            $"roll {roll:F4} >= chance " +
                            $"{config.DepthMilestoneDropChance}.");
                    continue;
                }

                Vintagestory.API.MathTools.Vec3d spawnPos =
                    player.Entity.Pos.XYZ;

                string? granted = acquisitionService.TryGrantClue(
                    player, config.DepthMilestoneDropClueTag, spawnPos);

                // A null result still leaves the milestone recorded, so that depth is never rolled
                // again.
                if (granted != null)
                {
                    player.SendMessage(
                        GlobalConstants.GeneralChatGroup,
                        Vintagestory.API.Config.Lang.Get(
                            "rentevo:depth-milestone-drop"),
                        EnumChatType.Notification);

                    if (config.LogDropRolls)
                        sapi.Logger.Notification(
                            $"[RenteVo] Depth milestone drop: " +
                            $"{player.PlayerName} reached {milestone} " +
                            $"blocks deep -- spawned clue '{granted}'.");
                }
                else if (verbose)
                {
                    ModLog.Debug(sapi.Logger,
                        $"[DepthMilestone] TryGrantClue " +
                        $"returned null for '{player.PlayerName}' " +
                        $"(pool='{config.DepthMilestoneDropClueTag}'). " +
                        $"Pool exhausted or on cooldown.");
                }
            }
        }
    }
}
