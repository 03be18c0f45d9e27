using System;
using System.Collections.Generic;
using RenteVo.Commands;
using RenteVo.Shipwright.Fixtures;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Debug helper for placing an awakened fixture block next to the block the
    /// player is currently looking at. Bypasses normal carving.
    ///
    /// Subcommands:
    ///   /ra ship fixture wheel
    ///   /ra ship fixture sails &lt;face&gt;
    ///
    /// `&lt;face&gt;` (north | south | west | east, default east) is the direction
    /// in which the sails' three attached siblings extend from the anchor, all
    /// on the same Y plane (a 4×1 layout). The oar is carve-only and is
    /// rejected by this command.
    /// </summary>
    public static class ShipFixtureCommand
    {
        /// <summary>
        /// Entry point for the fixture subcommand. Only the wheel is placed as a single block;
        /// sails go through the multiblock helper, and every failure returns an error before any
        /// block is written, except when the multiblock helper itself fails partway.
        /// </summary>
        public static TextCommandResult HandlePlace(TextCommandCallingArgs args)
        {
            // Console callers have no block selection to aim from, so only player callers are
            // accepted.
            if (!(args.Caller.Player is IServerPlayer player))
                return TestOutput.Error("This command must be run by a player.");

            // A missing type argument becomes the empty string, which falls through to the
            // unknown-type error rather than throwing.
            string type = (args[0] as string)?.ToLowerInvariant() ?? "";
            // The face only matters for sails; any value other than north, south or west falls
            // back to east in BuildSailSiblingOffsets.
            string face = args.Parsers.Count > 1 &&
                          args[1] is string f
                ? f.ToLowerInvariant()
                : "east";

            // The Awakened Oar is now produced exclusively through the wood
            // carving system. The legacy 1x1 'awakenedoar' Block still exists
            // so any oar already placed keeps loading, but /ra ship fixture
            // no longer spawns it.
            if (type == "oar")
            {
                return TestOutput.Error(
                    "The Awakened Oar is carve-only now. Carve a Shipwright's Oar idol and place the "
                  + "Dormant it pops — the legacy 1x1 'awakenedoar' block is deprecated (kept only so "
                  + "oars already placed in existing worlds keep loading) and can no longer be spawned.");
            }

            // Resolve the cell next to the face the player is currently aiming at.
            IWorldAccessor world = player.Entity.World;
            BlockSelection sel = player.CurrentBlockSelection;
            if (sel == null || sel.Position == null)
                return TestOutput.Error("No block target. Look at a deck cell first, then run the command.");

            // The fixture goes into the neighbouring cell on the aimed face, not into the aimed
            // block itself. For example, aiming at the top face of a deck block at y=10 places the
            // fixture at y=11.
            BlockPos target = sel.Position.AddCopy(sel.Face);

            string blockCode = type switch
            {
                "wheel"  => "awakenedwheel",
                "sails"  => "awakenedsails",
                _        => null
            };
            if (blockCode == null)
                return TestOutput.Error($"Unknown fixture type '{type}'. Use wheel | sails.");

            Block block = world.GetBlock(new AssetLocation("rentevo", blockCode));
            if (block == null)
                return TestOutput.Error($"Block 'rentevo:{blockCode}' did not resolve. "
                    + $"Check that the asset JSON exists and the mod is fully loaded.");

            // The wheel is checked only against its own cell, while sails also check their three
            // sibling cells through the helper.
            bool ok = false;
            string fail = "";
            if (type == "sails")
            {
                // Resolve the sibling block up-front so a missing/typo'd block registration
                // can't half-place the anchor before discovering the failure.
                Block siblingBlock = world.GetBlock(new AssetLocation(
                    "rentevo", "awakenedfixturesibling"));
                if (siblingBlock == null)
                    return TestOutput.Error("Sibling block missing — registration is broken.");

                List<Vec3i> offsets = BuildSailSiblingOffsets(face);
                ok = MultiblockFixturePlacementHelper.TryPlace(
                    world,
                    target,
                    offsets,
                    block,
                    siblingBlock,
                    null);
                if (!ok) fail = $"siblingcellblocked";
            }
            else
            {
                // Anchor placement — only the target cell is checked, since this is a debug command.
                Block existing = world.BlockAccessor.GetBlock(target);
                // Replaceable greater than zero covers air and similar cells, so those count as
                // empty for the anchor.
                bool targetEmpty = existing == null || existing.Replaceable > 0;
                if (!targetEmpty)
                {
                    fail = "anchorcellnotempty";
                }
                else
                {
                    world.BlockAccessor.SetBlock(block.BlockId, target);
                    ok = true;
                }
            }

            if (!ok)
                return TestOutput.Error($"Placement failed at {target}: {fail}.");

            return TestOutput.Success($"Placed {type} fixture at {target}{(type == "sails" ? $" (1x4 extending {face})" : "")}");
        }

        /// <summary>
        /// Returns the three sibling offsets relative to the anchor, all on Y=0. For example,
        /// "north" gives (0,0,-1), (0,0,-2) and (0,0,-3), which with the anchor forms a 4x1 row.
        /// </summary>
        private static List<Vec3i> BuildSailSiblingOffsets(string face)
        {
            int dx = 0, dz = 0;
            switch (face)
            {
                case "north": dz = -1; break;
                case "south": dz = +1; break;
                case "west":  dx = -1; break;
                case "east":  dx = +1; break;
                // Unknown faces fall back to east so the layout is never empty and never
                // degenerate.
                default:      dx = +1; break;
            }
            return new List<Vec3i>
            {
                new Vec3i(dx,       0, dz),
                new Vec3i(dx * 2,   0, dz * 2),
                new Vec3i(dx * 3,   0, dz * 3),
            };
        }
    }
}
