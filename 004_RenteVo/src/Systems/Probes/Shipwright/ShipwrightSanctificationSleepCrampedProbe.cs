using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Sanctification step 2 — observes the player sleeping in a small
    /// enclosed space (at most 6 open cells reachable from the bed, counting
    /// the bed itself).
    /// </summary>
    public class ShipwrightSanctificationSleepCrampedProbe : IClueProbe, IBedSleepProbe, IAdvancementCooldownOverride
    {
        private const int INTENDED_ACTION_STAGE = 2;
        private const string KEY_SLEPT = "slept";
        /// <summary>
        /// For example, a bed cell plus five open cells passes, but one more open cell fails.
        /// </summary>
        private const int MAX_BUNK_VOLUME = 6; // includes the bed itself
        /// <summary>
        /// When more than 50 cells have been visited, boundary cells included, the room counts as
        /// open without finishing the fill.
        /// </summary>
        private const int FLOOD_SEARCH_CAP = 50; // visited-cell count past which we treat the space as open

        public string ClueId => "shipwright-sanctification";
        public string RitualId => "shipwright-ritual";
        public bool IsInitialTrigger => false;
        public bool RequiresTick => false;

        // No cooldown override.
        public float CooldownHoursOverride => 0f;

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            // No per-tick work; observation is event-driven via OnBedSleep.
        }

        /// <summary>
        /// The flag is set only when the room is cramped. Sleeping in a large room leaves any
        /// earlier success untouched.
        /// </summary>
        public void OnBedSleep(IServerPlayer player, BlockPos bedPos, ClueProbeState state)
        {
            var world = player.Entity?.World;
            if (world == null) return;

            // Enclosed space — flood-fill open cells around the bed
            bool cramped = IsBunkShapedAround(world.BlockAccessor, bedPos);

            if (cramped) state.Set(player.PlayerUID, KEY_SLEPT, 1.0);
        }

        /// <summary>
        /// Flood-fill outward from the bed cell through non-boundary cells (air,
        /// beds and blocks without collision boxes). Doors, trapdoors and solid
        /// blocks stop the fill. If more than FLOOD_SEARCH_CAP cells are visited
        /// the space is treated as open; otherwise the space is cramped when the
        /// number of non-boundary cells is at most MAX_BUNK_VOLUME.
        /// </summary>
        private static bool IsBunkShapedAround(IBlockAccessor accessor, BlockPos bedPos)
        {
            var visited = new HashSet<long>();
            var queue = new Queue<BlockPos>();

            long key = PackBlockPos(bedPos);
            visited.Add(key);
            queue.Enqueue(bedPos.Copy());

            var scratch = new BlockPos(bedPos.dimension);
            var faces = BlockFacing.ALLFACES;

            while (queue.Count > 0)
            {
                // The cap is checked before each dequeue, so visited can exceed 50 by up to six
                // neighbours before the fill stops.
                if (visited.Count > FLOOD_SEARCH_CAP) return false; // wide space — open

                BlockPos cur = queue.Dequeue();
                for (int i = 0; i < faces.Length; i++)
                {
                    BlockFacing f = faces[i];
                    scratch.Set(cur.X + f.Normali.X, cur.Y + f.Normali.Y, cur.Z + f.Normali.Z);
                    long k = PackBlockPos(scratch);
                    if (visited.Contains(k)) continue;

                    Block b = accessor.GetBlock(scratch);
                    // Boundary cells are marked visited so they are not fetched again. They are
                    // excluded later when the cells are counted.
                    if (IsBunkBoundary(b))
                    {
                        // Blocking block — record but don't expand
                        visited.Add(k);
                        continue;
                    }

                    visited.Add(k);
                    queue.Enqueue(scratch.Copy());
                }
            }

            // Count non-boundary visited cells (= open space around the bed).
            int playableCount = 0;
            // Every visited cell is fetched a second time to tell open cells from boundary cells.
            foreach (long k in visited)
            {
                BlockPos pos = UnpackBlockPos(k);
                if (!IsBunkBoundary(accessor.GetBlock(pos))) playableCount++;
            }

            return playableCount <= MAX_BUNK_VOLUME;
        }

        private static bool IsBunkBoundary(Block? block)
        {
            // A null block, such as one in an unloaded position, is treated as a wall.
            if (block == null) return true;
            if (block.BlockId == 0) return false; // air
            string? path = block.Code?.Path;
            if (!string.IsNullOrEmpty(path))
            {
                // Doors and trapdoors close off the space
                if (path.StartsWith("door-", System.StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith("trapdoor-", System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // Beds count toward the volume limit
                if (path.StartsWith("bed-", System.StringComparison.OrdinalIgnoreCase)) return false;
            }
            // Any other block with at least one collision box walls the room. Blocks without
            // collision boxes, such as plants, count as open space.
            return block.CollisionBoxes != null && block.CollisionBoxes.Length > 0;
        }

        private static long PackBlockPos(BlockPos pos)
        {
            // Mask each axis before OR-ing. Without the mask, a negative
            // Z (e.g. -1 → raw 0xFFFFFFFF in int) cast directly to long sign-extends
            // and stomps the other fields' bits, collapsing distinct
            // neighbours to the same key.
            long y = pos.Y & 0xFFFF;
            // The layout is Y in bits 0–15, X in bits 16–39 and Z in bits 40–63. X and Z keep 24
            // bits and wrap beyond ±2^23.
            long x = (long)(pos.X & 0xFFFFFF) << 16;
            long z = (long)(pos.Z & 0xFFFFFF) << 40;
            return y | x | z;
        }

        // Inverse of PackBlockPos — extracts signed coords. Masked X/Z are
        // 24-bit two's-complement; sign-extend bit 23 by OR-ing high bits
        // when the sign bit is set so negative coords round-trip correctly.
        private static BlockPos UnpackBlockPos(long key)
        {
            // Y is not sign-extended, so a Y outside 0–65535 would not round-trip.
            int y = (int)(key & 0xFFFF);
            int x = (int)((key >> 16) & 0xFFFFFF);
            int z = (int)((key >> 40) & 0xFFFFFF);
            // For example, X = -1 packs to 0xFFFFFF. Setting the high byte restores -1.
            if ((x & 0x800000) != 0) x |= unchecked((int)0xFF000000);
            if ((z & 0x800000) != 0) z |= unchecked((int)0xFF000000);
            // The rebuilt position has no dimension. It is used only for block lookups during
            // counting.
            return new BlockPos(x, y, z);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            if (currentActionStages != INTENDED_ACTION_STAGE - 1) return false;
            return state.Get(player.PlayerUID, KEY_SLEPT, 0.0) > 0.5;
        }

        public void ResetProgress(string playerUid, ClueProbeState state)
        {
            state.ResetPlayer(playerUid);
        }

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            return state.Get(playerUid, KEY_SLEPT, 0.0) > 0.5
                ? "cramped-room sleep observed"
                : "awaiting sleep in small enclosed room";
        }
    }
}
