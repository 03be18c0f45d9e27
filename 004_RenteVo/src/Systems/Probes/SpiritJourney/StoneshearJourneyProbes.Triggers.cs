using System;
using System.Linq;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    // Stoneshear Journey -- Trigger methods for clue "stoneshear-journey"
    //
    // Three trigger methods, each sets the player's "triggered" flag once it fires:
    //   TriggerA -- Mine chert at Y >= 140
    //   TriggerB -- Mine with a pickaxe of tool tier 4+ at Y >= 110
    //   TriggerC -- Mine stone block inside a generated ruin structure
    //
    // Each rolls a chance per eligible block, using a System.Random instance per probe with the
    // default (non-deterministic) seed.

    /// <summary>
    /// Stoneshear Stage 5 TriggerA -- high-altitude chert mining.
    /// Fires when a player breaks a block whose code path contains "chert" at Y >= 140,
    /// rolled at 10% per block.
    /// </summary>
    public class StoneshearTriggerA : IClueProbe, IBlockEventProbe
    {
        public string ClueId => "stoneshear-journey";
        public string RitualId => "totem-journey-stoneshear";
        public bool IsInitialTrigger => true;
        public bool RequiresTick => false;

        /// <summary>
        /// Set to 1.0 once the roll succeeds and never cleared here; IsThresholdMet and the summary
        /// test it with &gt;= 1.0, so it stays set until ResetProgress.
        /// </summary>
        private const string KEY_TRIGGERED = "triggered";

        // 10% per-block roll.
        private const double DROP_CHANCE = 0.1;
        private const int MIN_ALTITUDE_ABOVE_SEA = 30;

        private readonly Random rng = new Random();

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            // Event-driven; no per-tick work.
        }

        public void OnBlockEvent(IServerPlayer player, BlockPos pos, bool isMining, Block brokenBlock, ClueProbeState state)
        {
            if (!isMining) return;
            // The altitude gate comes before the code-path checks so low blocks skip the string
            // work. The bound is the literal 140, not MIN_ALTITUDE_ABOVE_SEA.
            if (pos.Y < 140) return;

            // A null block or null code drops out here, so an unknown block never counts as chert.
            var stone = brokenBlock?.Code?.Path;
            if (stone == null) return;
            // This is a substring match, so any path with "chert" anywhere in it passes, whatever
            // its variant suffix.
            if (!stone.Contains("chert", System.StringComparison.OrdinalIgnoreCase)) return;

            // The roll happens only after every gate passes, so only eligible blocks use up rng
            // draws. At 0.1, about one in ten eligible blocks fires.
            if (!RenteVo.Config.SpiritJourneyConfig.ShouldDrop(rng, DROP_CHANCE)) return;

            // Setting the flag again after it is already set has no extra effect, because the
            // threshold only tests >= 1.0.
            state.Set(player.PlayerUID, KEY_TRIGGERED, 1.0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
            => state.Get(player.PlayerUID, KEY_TRIGGERED, 0.0) >= 1.0;

        public void ResetProgress(string playerUid, ClueProbeState state)
            => state.ResetPlayer(playerUid);

        public string GetProgressSummary(string playerUid, ClueProbeState state)
            => state.Get(playerUid, KEY_TRIGGERED, 0.0) >= 1.0
                ? "triggered (pending advancement)"
                : "awaiting chert mining at altitude";
    }

    /// <summary>
    /// Stoneshear Stage 5 TriggerB -- surface mining with steel-or-better pickaxe.
    /// Fires when a player breaks a block at Y >= 110 using a pickaxe of tool tier 4+,
    /// rolled at 5% per block.
    /// </summary>
    public class StoneshearTriggerB : IClueProbe, IBlockEventProbe
    {
        public string ClueId => "stoneshear-journey";
        public string RitualId => "totem-journey-stoneshear";
        public bool IsInitialTrigger => true;
        public bool RequiresTick => false;

        private const string KEY_TRIGGERED = "triggered";

        // 5% per block.
        private const double DROP_CHANCE = 0.05;
        private const int MIN_TOOL_TIER = 4;

        private readonly Random rng = new Random();

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

        public void OnBlockEvent(IServerPlayer player, BlockPos pos, bool isMining, Block brokenBlock, ClueProbeState state)
        {
            if (!isMining) return;
            // Any block counts here, not only stone; the filters are the height and the held tool.
            if (pos.Y < 110) return;

            // The tool is read from the active hotbar slot. An empty hand or a missing inventory
            // manager returns early with no roll.
            var heldSlot = player.InventoryManager?.ActiveHotbarSlot;
            var collectible = heldSlot?.Itemstack?.Collectible;
            if (collectible == null) return;
            if (collectible.Tool != EnumTool.Pickaxe) return;
            // The item must be a pickaxe and its tier must reach MIN_TOOL_TIER. A tier 3 pickaxe
            // fails; tier 4 and above pass.
            if (collectible.ToolTier < MIN_TOOL_TIER) return;

            // At 0.05, about one in twenty qualifying blocks fires.
            if (!RenteVo.Config.SpiritJourneyConfig.ShouldDrop(rng, DROP_CHANCE)) return;

            state.Set(player.PlayerUID, KEY_TRIGGERED, 1.0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
            => state.Get(player.PlayerUID, KEY_TRIGGERED, 0.0) >= 1.0;

        public void ResetProgress(string playerUid, ClueProbeState state)
            => state.ResetPlayer(playerUid);

        public string GetProgressSummary(string playerUid, ClueProbeState state)
            => state.Get(playerUid, KEY_TRIGGERED, 0.0) >= 1.0
                ? "triggered (pending advancement)"
                : "awaiting surface mining with steel+ pick";
    }

    /// <summary>
    /// Stoneshear Stage 5 TriggerC -- ruin mining.
    /// Fires when a player breaks a stone block located inside a generated ruin structure,
    /// rolled at 20% per block. World-gen ruins live in <see cref="BlockPos"/> space; we check
    /// via the map region's <c>GeneratedStructure.Group</c> containing a known ruin keyword.
    /// </summary>
    public class StoneshearTriggerC : IClueProbe, IBlockEventProbe
    {
        public string ClueId => "stoneshear-journey";
        public string RitualId => "totem-journey-stoneshear";
        public bool IsInitialTrigger => true;
        public bool RequiresTick => false;

        private const string KEY_TRIGGERED = "triggered";

        // 20% per block -- the most generous base because ruins are scarce in the grid.
        private const double DROP_CHANCE = 0.2;

        // Generated structure group keywords accepted as ruins.
        private static readonly string[] RuinGroupKeywords = new[]
        {
            "ruin", "building", "house", "tower", "fort", "village"
        };

        private readonly Random rng = new Random();

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

        public void OnBlockEvent(IServerPlayer player, BlockPos pos, bool isMining, Block brokenBlock, ClueProbeState state)
        {
            if (!isMining) return;

            var path = brokenBlock?.Code?.Path;
            if (path == null) return;
            // Stone path heuristic: VS code names stone blocks with 'rock' or 'stone' in the path.
            // Cobbled and bricked variants count too because they live in the same ruin chunks.
            if (!path.Contains("rock", System.StringComparison.OrdinalIgnoreCase)
                && !path.Contains("stone", System.StringComparison.OrdinalIgnoreCase)
                && !path.Contains("cobble", System.StringComparison.OrdinalIgnoreCase)
                && !path.Contains("brick", System.StringComparison.OrdinalIgnoreCase))
                return;

            // The ruin lookup is done before the roll, so a block outside a ruin never uses a
            // draw.
            if (!IsInsideRuin(player, pos)) return;
            if (!RenteVo.Config.SpiritJourneyConfig.ShouldDrop(rng, DROP_CHANCE)) return;

            state.Set(player.PlayerUID, KEY_TRIGGERED, 1.0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
            => state.Get(player.PlayerUID, KEY_TRIGGERED, 0.0) >= 1.0;

        public void ResetProgress(string playerUid, ClueProbeState state)
            => state.ResetPlayer(playerUid);

        public string GetProgressSummary(string playerUid, ClueProbeState state)
            => state.Get(playerUid, KEY_TRIGGERED, 0.0) >= 1.0
                ? "triggered (pending advancement)"
                : "awaiting stone mining in ruins";

        // ---- helpers -------------------------------------------------------------------------

        /// <summary>
        /// True iff <paramref name="pos"/> lies within a generated ruin group in the player's
        /// current world. Reads <see cref="IMapRegion.GeneratedStructures"/> from the position's
        /// map region, returning false when the region is not available.
        /// </summary>
        private static bool IsInsideRuin(IServerPlayer player, BlockPos pos)
        {
            var world = player.Entity.World;
            // Divides by a 512-block region size. Integer division truncates toward zero, so a
            // negative coordinate such as -10 gives region 0, not -1.
            var regionX = pos.X / 512;
            var regionZ = pos.Z / 512;
            var region = world.BlockAccessor.GetMapRegion(regionX, regionZ);
            // A region that is not loaded returns false, so no roll happens at all.
            if (region == null) return false;

            var structures = region.GeneratedStructures;
            if (structures == null) return false;

            foreach (var structure in structures)
            {
                // A null group becomes empty, which matches no keyword, so that structure is
                // skipped.
                var group = structure.Group ?? "";
                var hasRuinKeyword = false;
                foreach (var kw in RuinGroupKeywords)
                {
                    // Keywords are substrings of the group name without regard to case. The first
                    // hit is enough.
                    if (group.Contains(kw, System.StringComparison.OrdinalIgnoreCase))
                    {
                        hasRuinKeyword = true;
                        break;
                    }
                }
                if (!hasRuinKeyword) continue;

                // Only structures whose group passed the keyword test get the bounds test. The
                // first one that contains the position ends the search.
                if (structure.Location.Contains(pos))
                    return true;
            }
            return false;
        }
    }
}
