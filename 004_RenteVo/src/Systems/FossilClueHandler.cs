using System;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using RenteVo.Config;
using RenteVo.Util;

namespace RenteVo.Systems
{
    /// <summary>
    /// Grants clue scrolls to players who break rock blocks near the bottom
    /// of the world. Listens to server-side block break events.
    /// </summary>
    public class FossilClueHandler
    {
        /// <summary>
        /// Each qualifying rock break rolls on its own, with no per-milestone dedup like the depth
        /// handler, so repeated mining keeps rolling.
        /// </summary>
        private readonly ICoreServerAPI sapi;
        private readonly RitualConfig config;
        private readonly ClueAcquisitionService acquisitionService;
        private readonly Random rng;

        // World's minimum Y.
        private const int WORLD_BOTTOM_Y = 0;

        public FossilClueHandler(
            ICoreServerAPI sapi,
            RitualConfig config,
            ClueAcquisitionService acquisitionService)
        {
            this.sapi = sapi;
            this.config = config;
            this.acquisitionService = acquisitionService;
            rng = sapi.World.Rand ?? new Random();
            sapi.Event.DidBreakBlock += OnBlockBroken;
        }

        public void Dispose()
        {
            sapi.Event.DidBreakBlock -= OnBlockBroken;
        }

        private void OnBlockBroken(IServerPlayer byPlayer, int oldblockId,
            BlockSelection blockSel)
        {
            if (config.FossilDropChance <= 0f) return;
            if (byPlayer?.Entity == null || blockSel == null) return;

            Vintagestory.API.MathTools.BlockPos bp = blockSel.Position;
            // Because the bottom is Y=0, the offset is used directly as an absolute Y cap. A
            // negative offset means no block qualifies.
            int bedrockOffset = config.FossilDropBedrockOffset;

            // Block must be at or below the configured offset above the
            // world bottom (Y=0). With offset=5, blocks at Y=0-5 qualify.
            if (bp.Y > bedrockOffset) return;

            // Only fire on rock blocks -- ignore ores, gravel, sand etc.
            Block broken = sapi.World.GetBlock(oldblockId);
            if (!IsRockBlock(broken)) return;

            // The roll happens only after the cheap position and block checks, so the RNG is not
            // consumed for ineligible breaks.
            if (rng.NextDouble() >= config.FossilDropChance) return;

            // Centred on the block in X and Z, with Y at the block's floor.
            Vintagestory.API.MathTools.Vec3d spawnPos =
                new Vintagestory.API.MathTools.Vec3d(
                    bp.X + 0.5,
                    bp.Y,
                    bp.Z + 0.5);

            string? granted = acquisitionService.TryGrantClue(
                byPlayer, config.FossilDropClueTag, spawnPos);

            if (granted != null)
            {
                // Notify the player their deep mining paid off.
                byPlayer.SendMessage(
                    GlobalConstants.GeneralChatGroup,
                    Vintagestory.API.Config.Lang.Get("rentevo:fossil-drop"),
                    EnumChatType.Notification);

                if (config.LogDropRolls)
                    sapi.Logger.Notification(
                        $"[RenteVo] Fossil drop: {byPlayer.PlayerName} " +
                        $"mined rock at Y={bp.Y} -- spawned clue '{granted}'.");
            }
        }

        private static bool IsRockBlock(Block block)
        {
            string? path = block?.Code?.Path;
            if (path == null) return false;
            // A case-insensitive substring match, so any block code path containing "rock" counts,
            // including compound names.
            return path.Contains("rock", StringComparison.OrdinalIgnoreCase);
        }
    }
}
