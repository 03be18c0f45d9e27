/*
 * Each tick, scans the block entities in every chunk overlapping a 16-block box around the player
 * for windmill rotors, and sets a per-player found flag in ClueProbeState once any rotor's
 * SailLength reaches the maximum read from its block's sailedShapes attributes. Nothing in this
 * class clears the flag except ResetProgress, which passes the player to state.ResetPlayer. Each
 * scan also builds a short rotor description, which is kept in a static per-player dictionary that
 * GetProgressSummary reads. ResetProgress does not touch that dictionary. IsThresholdMet counts
 * the flag only when the player has completed exactly three stages, so a rotor found earlier still
 * counts once stage 4 comes up.
 */
using System.Collections.Generic;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent.Mechanics;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Sails step 4 probe — detects a windmill rotor whose <c>SailLength</c> has
    /// reached the block's configured maximum, in the chunks around the player.
    /// Once found, the state stays set.
    /// </summary>
    public class ShipwrightSailsMaxWindmillProbe : IClueProbe, IAdvancementCooldownOverride
    {
        /// <summary>
        /// IsThresholdMet compares currentActionStages against this value minus one, so only a
        /// player with exactly 3 completed stages can pass.
        /// </summary>
        private const int INTENDED_ACTION_STAGE = 4;
        private const string KEY_FOUND = "foundMaxWindmill";
        private const string KEY_NEAREST_DESC = "nearestRotorDesc";
        private const int SCAN_RADIUS_BLOCKS = 16;

        // Process-static cache of the last observed nearest-rotor description,
        // surfaced by GetProgressSummary without a live scan. Overwritten on
        // every tick.
        private static readonly Dictionary<string, string> cachedNearestDesc = new();

        public string ClueId => "shipwright-sails";
        public string RitualId => "shipwright-ritual";
        public bool IsInitialTrigger => false;
        public bool RequiresTick => true;

        // No cooldown override.
        public float CooldownHoursOverride => 0f;

        /// <summary>
        /// A scan without a full rotor leaves an earlier found flag as it is. The cached
        /// description is still replaced, even by "no world".
        /// </summary>
        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            var (foundLocal, nearestDesc) = ScanWindmillsNearby(player);
            bool found = foundLocal;
            // Use Set rather than Add: once found it stays found (no decay rule).
            if (found)
            {
                state.Set(player.PlayerUID, KEY_FOUND, 1.0);
            }
            // Cache for GetProgressSummary diagnostic — overwrite every tick so
            // the summary sees the freshest scan result.
            cachedNearestDesc[player.PlayerUID] = nearestDesc;
        }

        /// <summary>
        /// Returns whether any scanned rotor is full, plus a description. Here "nearest" means the
        /// rotor with the longest sails, not the closest one. After the first full rotor, only
        /// later full rotors replace the description, so the last full rotor seen is the one
        /// reported.
        /// </summary>
        private static (bool found, string nearestDesc) ScanWindmillsNearby(IServerPlayer player)
        {
            var entity = player.Entity;
            IWorldAccessor? world = entity?.World;
            if (entity == null || world == null) return (false, "no world");

            BlockPos playerPos = entity.Pos.AsBlockPos;
            int dimension = playerPos.dimension;

            // Chunks are 32 blocks; iterate the chunks covering the scan
            // radius and check each block entity.
            int minCX = (playerPos.X - SCAN_RADIUS_BLOCKS) >> 5;
            // The shift by 5 floors toward negative infinity. For X = -5: minCX = (-21) >> 5 = -1
            // and maxCX = 11 >> 5 = 0, so chunk columns -1 and 0 are scanned.
            int maxCX = (playerPos.X + SCAN_RADIUS_BLOCKS) >> 5;
            int minCZ = (playerPos.Z - SCAN_RADIUS_BLOCKS) >> 5;
            int maxCZ = (playerPos.Z + SCAN_RADIUS_BLOCKS) >> 5;
            // The chunk layers are chosen the same way. A player at Y = 100 scans layers 84 >> 5 =
            // 2 through 116 >> 5 = 3.
            int minCY = (playerPos.Y - SCAN_RADIUS_BLOCKS) >> 5;
            int maxCY = (playerPos.Y + SCAN_RADIUS_BLOCKS) >> 5;

            bool found = false;
            string? nearest = null;
            int nearestLen = -1;

            for (int cx = minCX; cx <= maxCX; cx++)
            {
                for (int cz = minCZ; cz <= maxCZ; cz++)
                for (int cy = minCY; cy <= maxCY; cy++)
                {
                    // Sampling 16 blocks into the chunk along each axis puts the lookup point at
                    // the chunk's midpoint. Any point inside the chunk selects the same chunk.
                    var chunkPos = new BlockPos(
                        cx * 32 + SCAN_RADIUS_BLOCKS,
                        cy * 32 + SCAN_RADIUS_BLOCKS,
                        cz * 32 + SCAN_RADIUS_BLOCKS,
                        dimension);
                    IWorldChunk? chunk = world.BlockAccessor.GetChunkAtBlockPos(chunkPos);
                    // If the chunk is null or has no block-entity map, it is skipped.
                    if (chunk?.BlockEntities == null) continue;

                    foreach (var kv in chunk.BlockEntities)
                    {
                        var be = kv.Value;
                        // Only block entities that carry a windmill-rotor behavior are examined.
                        BEBehaviorWindmillRotor? rotor = be?.GetBehavior<BEBehaviorWindmillRotor>();
                        if (rotor == null) continue;

                        int len = rotor.SailLength;
                        int maxLen = GetRotorMaxLength(be);
                        string blockCode = be!.Block?.Code?.ToShortString() ?? "<unknown>";
                        // A block with no maxLength yields 0 and never counts as full. With len 5
                        // and maxLen 5, the rotor is reported as "code@5/5 (FULL)".
                        if (maxLen > 0 && len >= maxLen)
                        {
                            found = true;
                            nearest = $"{blockCode}@{len}/{maxLen} (FULL)";
                        }
                        else if (!found && len > nearestLen)
                        {
                            // Track the longest-sailed windmill seen while none is at max.
                            nearestLen = len;
                            // Example: rotors with sail lengths 2 and then 3 (maxLen 5) leave
                            // "code@3/5".
                            nearest = $"{blockCode}@{len}/{maxLen}";
                        }
                    }
                }
            }

            // If no rotor was found at all, the description is "none in range".
            return (found, nearest ?? "none in range");
        }

        /// <summary>
        /// Reads Attributes["sailedShapes"]["maxLength"] from the block and returns 0 if any level
        /// is missing.
        /// </summary>
        private static int GetRotorMaxLength(BlockEntity? be)
        {
            var attr = be?.Block?.Attributes;
            if (attr == null) return 0;
            var sailedShapes = attr["sailedShapes"];
            if (sailedShapes == null) return 0;
            var maxLength = sailedShapes["maxLength"];
            if (maxLength == null) return 0;
            return maxLength.AsInt(0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            if (currentActionStages != INTENDED_ACTION_STAGE - 1) return false;
            // The flag is stored as 1.0, so comparing against 0.5 reads it as a boolean.
            return state.Get(player.PlayerUID, KEY_FOUND, 0.0) > 0.5;
        }

        public void ResetProgress(string playerUid, ClueProbeState state)
        {
            state.ResetPlayer(playerUid);
        }

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            bool found = state.Get(playerUid, KEY_FOUND, 0.0) > 0.5;
            // Until the first tick for this player, the summary shows "(no scan yet)".
            string nearestDesc = cachedNearestDesc.TryGetValue(playerUid, out var cached) ? cached : "(no scan yet)";
            return found
                ? $"max-sail windmill nearby [nearest={nearestDesc}]"
                : $"awaiting max-sail windmill [nearest={nearestDesc}]";
        }
    }
}
