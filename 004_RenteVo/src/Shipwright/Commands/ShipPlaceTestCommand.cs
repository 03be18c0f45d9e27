using System;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Developer-only place-test escape hatch.
    /// <c>/ra ship place &lt;shipid&gt; &lt;localx&gt; &lt;localy&gt; &lt;localz&gt; &lt;blockcode&gt;</c>
    /// drops a block on a live chunky ship without going through the
    /// normal player-keyboard interaction path, which is still tangled
    /// in the upstream Vintage Story chunked-replica-vs-sub-dim path
    /// for vanilla blocks.
    ///
    /// <para>
    /// Why this exists: smoke-testing cursor reach for
    /// chunked blocks, wireframe authority, and dispatch
    /// authority needs a deterministic way to (a) get a block onto
    /// the ship, and (b) inspect whether the server-side reach check
    /// and BE lookup succeed. Right-clicking in-game produces six
    /// candidate failure modes that have to be eliminated one at a
    /// time; this command short-circuits the placement layer so the
    /// reach/lookup layers can be tested in isolation. Once those
    /// are confirmed end-to-end the keyboard path can be retried;
    /// this command stays as a "force placement" debugging affordance
    /// regardless.
    /// </para>
    /// </summary>
    public static class ShipPlaceTestCommand
    {
        public static TextCommandResult HandlePlaceTest(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player == null)
                return TestOutput.Error("This command must be run by an in-game player.");

            ICoreServerAPI sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return TestOutput.Error("Could not resolve server API.");

            // All five positionals must be present with the expected runtime types; any mismatch
            // gets the same usage text.
            if (args.ArgCount < 5 || !(args[0] is string idArg) ||
                !(args[1] is int localX) || !(args[2] is int localY) || !(args[3] is int localZ) ||
                !(args[4] is string blockCodeArg))
                return TestOutput.Error(
                    "Usage: /ra ship place-test <shipid> <localx> <localy> <localz> <blockcode>. " +
                    "Example: /ra ship place-test 12345 2 1 2 chest-east. " +
                    "Use /ra ship list to find ship ids.");

            // -- I9: accept the ship id as an 8-char hex prefix (the IDs the
            // server shows in chat, e.g. /ra ship list) or the raw decimal
            // entity id from the trace logs. Use the shared resolver so
            // /ra ship rename, /ra ship list, /ra shiptest toolpane, and
            // /ra ship place-test all accept the same three input formats
            // (hex prefix, full 36-char UUID, decimal) with the same
            // ambiguity + not-found error wording.
            if (!ShipIdResolver.TryResolve(idArg, out long entityId, out string resolveError))
                return TestOutput.Error(resolveError);

            // Lookup covers loaded entities only; a ship in an unloaded chunk looks the same as
            // one that does not exist.
            Entity entity = sapi.World.GetEntityById(entityId);
            if (entity == null)
            {
                return TestOutput.Error(
                    $"No entity found with id {entityId}. " +
                    "It may be in an unloaded chunk or freshly despawned. Use /ra ship list to see currently-loaded ships.");
            }

            EntityChunkyShip ship = entity as EntityChunkyShip;
            if (ship == null)
            {
                return TestOutput.Error(
                    $"Entity #{entityId} is not an EntityChunkyShip " +
                    $"(actual type: {entity.GetType().Name}). " +
                    "/ra ship place-test is shipwright-only.");
            }

            IMiniDimension dim = ship.Dimension;
            if (dim == null)
            {
                return TestOutput.Error(
                    $"Ship #{entityId} has no associated mini-dimension. " +
                    "This is a spawn-path bug; report it.");
            }

            AssetLocation blockCode;
            // A colon marks an explicit domain and goes through the parser, with any parse
            // exception turned into a chat error; without one the "game" domain is assumed.
            if (blockCodeArg.Contains(':'))
            {
                try
                {
                    blockCode = new AssetLocation(blockCodeArg);
                }
                catch (Exception parseErr)
                {
                    return TestOutput.Error(
                        $"Could not parse '{blockCodeArg}' as an asset code: {parseErr.Message}.");
                }
            }
            else
                // No domain -> assume vanilla game block (the most common asking pattern).
                blockCode = new AssetLocation("game", blockCodeArg);

            Block block = sapi.World.GetBlock(blockCode);
            if (block == null)
            {
                // Suggest neighbouring codes from a small sample of registered blocks
                // -- a no-block failure is the most common dev mistake (typo or wrong
                // domain prefix) and an actionable hint is cheap to ship.
                var suggestions = SuggestBlockCodes(sapi, blockCode, max: 8);
                string suggestionNote = suggestions.Count > 0
                    ? "Did you mean one of: " + string.Join(", ", suggestions) + "?"
                    : "No close matches by prefix.";
                string failMsg =
                    $"No block registered for asset code '{blockCode}'. " +
                    $"{suggestionNote} " +
                    "Tip: vanilla blocks need 'game:' prefix and often have variant suffixes (e.g. 'chest-east', 'door-south', 'anvil-west').";
                CommandLogHelper.DumpToServerLog(sapi, "ship/place-test", failMsg);
                return TestOutput.Error(failMsg);
            }

            // Local coordinates are set in dimension 0 and then shifted into the ship's
            // sub-dimension; skipping the adjust would write into the main world at those raw
            // coords.
            BlockPos inDimPos = new BlockPos(0);
            inDimPos.X = localX;
            inDimPos.Y = localY;
            inDimPos.Z = localZ;
            inDimPos.SetDimension(0);
            dim.AdjustPosForSubDimension(inDimPos);
            inDimPos.SetDimension(1);

            // Block-replacement policy: refuse if there's already a non-replaceable block
            // at the resolved cell. Admin can clear via /ra ship place-test <id> ... game:air.
            Block existing = dim.GetBlockOrNull(inDimPos.X, inDimPos.InternalY, inDimPos.Z, BlockLayersAccess.SolidBlocks);
            // An empty cell (null) or a block that reports it is replaceable by the target is
            // overwritten; anything else is refused.
            if (existing != null && !existing.IsReplacableBy(block))
            {
                return TestOutput.Error(
                    $"Cannot place '{blockCode}' at local ({localX}, {localY}, {localZ}): " +
                    $"existing block '{existing.Code}' (Replaceable={existing.Replaceable}) " +
                    $"will not yield to target block (Replaceable={block.Replaceable}). " +
                    "Pick an empty cell, a higher Replaceable target, or break the existing block first via /ra ship place-test ... game:air.");
            }

            dim.SetBlock(block.Id, inDimPos);

            // Diagnostic surface for the operator's chat-log capture session.
            bool willTick = !Vintagestory.API.Config.Dimensions.ShouldNotTick(inDimPos, sapi);
            // Read after SetBlock so it shows the block entity, if any, that the placement
            // produced.
            BlockEntity be = dim.GetBlockEntity(inDimPos);
            string beType = be == null ? "<none>" : be.GetType().Name;
            int dimId = ship.WatchedAttributes.GetInt("dim", -1);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Shipwright: placed '{blockCode}' on ship #{ship.EntityId} (sub-dim {dimId}).");
            sb.AppendLine($"  Local coords: ({localX}, {localY}, {localZ})");
            sb.AppendLine($"  Offset coords (post-AdjustPosForSubDimension): " +
                          $"({inDimPos.X}, {inDimPos.Y}, {inDimPos.Z}) dim={inDimPos.dimension} InternalY={inDimPos.InternalY}");
            sb.AppendLine($"  Ship pose: ({ship.Pos.X:F2}, {ship.Pos.Y:F2}, {ship.Pos.Z:F2}) " +
                          $"yaw={ship.Pos.Yaw * (180f / (float)Math.PI):F1}deg");
            sb.AppendLine($"  Block-entity: {beType}");
            sb.AppendLine($"  Will tick: {(willTick ? "yes" : "NO -- this dim is in the no-tick range")}");
            sb.Append("  Note: right-click interaction requires shards A (raycast), B (wireframe), and C (server reach checks) to be landed. Shard D (this command) just places the block; until A-C ship, the placed block won't be selectable in-game.");

            string msg = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/place-test", msg);
            return TestOutput.Success(msg);
        }

        private static System.Collections.Generic.List<string> SuggestBlockCodes(ICoreServerAPI sapi, AssetLocation failedCode, int max)
        {
            var results = new System.Collections.Generic.List<string>();
            string domain = failedCode.Domain;
            string path = failedCode.Path;
            // Scans the whole block registry in order and stops at the cap, so the list is the
            // first matches found, not the closest.
            foreach (Block b in sapi.World.Blocks)
            {
                if (b == null || b.Code == null) continue;
                if (b.Code.Domain != domain) continue;
                if (!b.Code.Path.StartsWith(path)) continue;
                // Skips an exact path match, which leaves only longer variant codes as
                // suggestions.
                if (b.Code.Path == path) continue;
                results.Add(b.Code.ToString());
                if (results.Count >= max) break;
            }
            return results;
        }
    }
}
