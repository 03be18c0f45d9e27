/*
 * Two debug command handlers for the idol auto-chisel loop, both run by an in-game player who is
 * looking at a block. The diagnose handler checks the auto-chisel gates in a fixed order (A to I).
 * It writes one PASS/FAIL row per gate through Row, and stops early when the block, the behavior
 * or the template cannot be found. If all rows run, it ends with a verdict and fix hints. The
 * execute handler builds a request packet from the selected block and the caller's mastery-derived
 * tier, then hands it straight to IdolAutoChiselService.HandleRequest. Every report is written to
 * the server log and returned as a successful command result.
 */
using System;
using System.Text;
using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Commands
{
    /// <summary>
    /// Debug + testing helpers for the auto-chisel loop. <c>diagnose</c> checks each auto-chisel
    /// gate against the targeted block + caller and reports PASS/FAIL per row so a GM can see why
    /// an auto-chisel attempt refuses. <c>execute</c> dispatches the mastery-derived target tier
    /// through <see cref="IdolAutoChiselService.HandleRequest"/> directly.
    /// </summary>
    public static class IdolAutoChiselDebugCommands
    {
        /// <summary>
        /// Maximum eye-to-block-centre distance, in blocks, for gate I; it is compared squared, so
        /// 6.0 allows a squared distance up to 36.
        /// </summary>
        private const double SERVER_PROXIMITY_MAX = 6.0;

        /// <summary>
        /// Command body for <c>/ra idol autochisel diagnose</c>. Walks the auto-chisel gates and
        /// prints PASS/FAIL per row plus a closing verdict.
        /// </summary>
        public static TextCommandResult HandleDiagnose(TextCommandCallingArgs args)
        {
            // The server API comes from the caller's entity, so a caller without an entity gets an
            // error before any gate is checked.
            if (args.Caller.Entity?.Api is not ICoreServerAPI sapi)
            {
                return TextCommandResult.Error("Server API unavailable.");
            }

            if (args.Caller.Player is not IServerPlayer sPlayer)
            {
                return TextCommandResult.Error("Must be run by a player.");
            }

            BlockSelection sel = sPlayer.CurrentBlockSelection;
            if (sel?.Position == null)
            {
                return TextCommandResult.Error("Look at the idol block you want to diagnose first.");
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Auto-chisel diagnose @ {sel.Position}");

            // Gate A is recorded before the type test, so the report names the actual block entity
            // type, or says "no BE", when it fails.
            BlockEntity bEntity = sapi.World.BlockAccessor.GetBlockEntity(sel.Position);
            bool isMicroblock = bEntity is BlockEntityMicroBlock;
            Row(sb, "A", "Target is a chiseled microblock", isMicroblock,
                bEntity == null ? "no BE" : bEntity.GetType().Name);

            // Each early exit still logs and returns Success, because a refusing diagnosis is a
            // normal result and not a command error.
            if (bEntity is not BlockEntityMicroBlock micro)
            {
                sb.AppendLine("    (remaining gates skipped: need chiseled block)");
                CommandLogHelper.DumpToServerLog(sapi, "idol/autochisel", sb.ToString());
                return TestOutput.Success(sb.ToString());
            }

            BEBehaviorIdolTier? idolBehavior = bEntity.GetBehavior<BEBehaviorIdolTier>();
            bool hasBehavior = idolBehavior != null;
            Row(sb, "B", "Has BEBehaviorIdolTier", hasBehavior,
                idolBehavior == null
                    ? "behavior missing"
                    : string.IsNullOrEmpty(idolBehavior.TemplateId)
                        ? "present; TemplateId empty (pre-novice)"
                        : $"present; templateId='{idolBehavior.TemplateId}'");

            if (!hasBehavior)
            {
                sb.AppendLine("    (remaining gates skipped: behavior missing)");
                CommandLogHelper.DumpToServerLog(sapi, "idol/autochisel", sb.ToString());
                return TestOutput.Success(sb.ToString());
            }

            // The template is resolved in two ways: a TemplateId already stamped on the behavior
            // (Path A), or else a material match for a pre-novice block (Path B). Only an empty
            // result from both stops the walk.
            IdolTemplateRegistry? registry = RenteVoModSystem.IdolTemplates;
            string templateId;
            string templateIdSource;
            bool hasTemplateIdFinal;
            if (!string.IsNullOrEmpty(idolBehavior!.TemplateId))
            {
                templateId = idolBehavior.TemplateId;
                templateIdSource = $"stamped templateId='{templateId}' (Path A)";
                hasTemplateIdFinal = true;
            }
            else
            {
                // Without a registry, Path B is skipped and the block counts as unidentified.
                string? matched = registry != null
                    ? IdolAutoChiselService.MatchPreNoviceTemplate(sapi, registry, sPlayer, micro)
                    : null;
                if (!string.IsNullOrEmpty(matched))
                {
                    templateId = matched!;
                    templateIdSource = $"materials matched '{templateId}' (Path B)";
                    hasTemplateIdFinal = true;
                }
                else
                {
                    templateId = "";
                    templateIdSource = "no stamp + no material match. Would refuse.";
                    hasTemplateIdFinal = false;
                }
            }

            Row(sb, "B'", "Template identified (stamp OR pre-novice match)", hasTemplateIdFinal, templateIdSource);
            if (!hasTemplateIdFinal)
            {
                sb.AppendLine("    (remaining gates skipped: no template to check)");
                CommandLogHelper.DumpToServerLog(sapi, "idol/autochisel", sb.ToString());
                return TestOutput.Success(sb.ToString());
            }

            // From gate C onward, every gate is evaluated even after one fails, so the report
            // lists all failing rows at once.
            bool ruinOk = !idolBehavior!.IsRuined;
            Row(sb, "C", "Idol is not Ruined", ruinOk,
                idolBehavior.IsRuined ? "IsRuined=true" : "IsRuined=false");

            // Gate D looks the template up again, so a Path A stamp that no longer exists in the
            // registry fails here rather than at B'.
            IdolTemplate? template = RenteVoModSystem.IdolTemplates?.Get(templateId);
            bool templateOk = template != null;
            Row(sb, "D", "Template resolves in registry", templateOk,
                templateOk ? $"template='{template!.TemplateId}'" : "registry.Get returned null");

            bool knowsPattern = IdolPatternRewardOutcome.PlayerKnowsPattern(sPlayer, templateId);
            Row(sb, "E", "Player knows pattern", knowsPattern,
                knowsPattern ? "WorldData flag set" : "no WorldData flag. Use /ra idol grant to unlock.");

            // A null target tier means the current mastery does not allow auto-carving, and gate F
            // fails; the detail text asks for skilled or higher.
            string currentTier = IdolMasteryTracker.GetMasteryTier(sPlayer, templateId);
            string? targetTier = IdolAutoChiselPolicy.GetAutoChiselTargetTier(currentTier);
            bool masteryOk = targetTier != null;
            Row(sb, "F", "Mastery permits auto-carve", masteryOk,
                masteryOk
                    ? $"mastery='{currentTier}' -> target='{targetTier}'"
                    : $"mastery='{currentTier}'. Need skilled+.");

            // A block with no pop-off recorded is treated as the empty tier, which the report
            // shows as "(unset)".
            string existingTier = idolBehavior.LastPopOffTier ?? "";
            // Gate G is only meaningful once a target tier exists; with no target it fails and is
            // reported as skipped.
            bool strictlyAbove = targetTier != null
                && IdolAutoChiselPolicy.TargetIsAdvance(existingTier, targetTier);
            Row(sb, "G", "Target strictly above current tier", strictlyAbove,
                targetTier == null
                    ? "skipped (no target tier)"
                    : $"existing='{(existingTier == "" ? "(unset)" : existingTier)}' vs target='{targetTier}'");

            // In Creative mode the inventory scan is skipped entirely and the tool gate passes on
            // mode alone.
            bool inCreative = sPlayer.WorldData.CurrentGameMode == EnumGameMode.Creative;
            bool hasHammer = false;
            bool hasChisel = false;
            if (!inCreative)
            {
                // Both flags are set as side effects inside the predicate, so the value returned
                // by Find is ignored; the predicate returns true once both tools have been seen.
                sPlayer.InventoryManager.Find(slot =>
                {
                    if (slot?.Itemstack?.Collectible == null) return false;
                    EnumTool? tt = slot.Itemstack.Collectible.Tool;
                    if (tt == EnumTool.Hammer) hasHammer = true;
                    else if (tt == EnumTool.Chisel) hasChisel = true;
                    return hasHammer && hasChisel; // short-circuit
                });
            }

            bool toolsOk = inCreative || (hasHammer && hasChisel);
            string toolsDetail = inCreative ? "creative mode bypass" : $"hammer={hasHammer}, chisel={hasChisel}";
            Row(sb, "H", "Hammer + chisel in inventory", toolsOk, toolsDetail);

            // -1 marks a missing player entity; it can never pass the proximity test, because that
            // test requires a non-negative squared distance.
            double distSq = -1;
            if (sPlayer.Entity != null)
            {
                // Measuring starts from eye height and ends at the block centre. For example, with
                // the eye at (10.5, 71.6, 4.5) and a block at (10, 70, 4), dy is 1.1 and distSq is
                // 1.21. That gives dist=1.10b, which passes.
                Vec3d playerPos = sPlayer.Entity.Pos.XYZ.Add(0, sPlayer.Entity.LocalEyePos.Y, 0);
                double dx = playerPos.X - (sel.Position.X + 0.5);
                double dy = playerPos.Y - (sel.Position.Y + 0.5);
                double dz = playerPos.Z - (sel.Position.Z + 0.5);
                distSq = dx * dx + dy * dy + dz * dz;
            }
            bool proximityOk = distSq >= 0 && distSq <= SERVER_PROXIMITY_MAX * SERVER_PROXIMITY_MAX;
            double dist = distSq >= 0 ? Math.Sqrt(distSq) : -1;
            Row(sb, "I", $"Within {SERVER_PROXIMITY_MAX}-block proximity", proximityOk,
                distSq < 0 ? "no player entity" : $"dist={dist:F2}b");

            // The verdict needs every gate to pass; the hints below cover only the gates a player
            // can change directly.
            bool allPass = isMicroblock && hasBehavior && hasTemplateIdFinal && ruinOk
                && templateOk && knowsPattern && masteryOk && strictlyAbove && toolsOk && proximityOk;
            sb.AppendLine();
            sb.AppendLine(allPass
                ? "VERDICT: auto-chisel would succeed right now."
                : "VERDICT: auto-chisel would refuse. See first FAIL above.");

            if (!allPass)
            {
                sb.AppendLine("Fix hints:");
                if (!knowsPattern) sb.AppendLine("  - Grant pattern: /ra idol grant " + templateId);
                if (!masteryOk) sb.AppendLine("  - Raise mastery: /ra idol mastery set skilled " + templateId + " (or higher)");
                // This hint appears only when a target exists, so a mastery failure is not also
                // reported as a regression.
                if (!strictlyAbove && targetTier != null) sb.AppendLine("  - Block is already at '" + existingTier + "'. Auto-chisel refuses regressions.");
                if (!toolsOk && !inCreative) sb.AppendLine("  - Pick up a hammer AND a chisel (or switch to creative to bypass).");
            }

            CommandLogHelper.DumpToServerLog(sapi, "idol/autochisel", sb.ToString());
            return TestOutput.Success(sb.ToString());
        }

        /// <summary>
        /// Command body for <c>/ra idol autochisel execute</c>. Builds a synthetic
        /// <see cref="IdolAutoChiselRequestPacket"/> targeting the player's selected idol block
        /// at the player's current mastery-derived target tier, then dispatches it through
        /// <see cref="IdolAutoChiselService.HandleRequest"/>. Useful for testing the carve loop
        /// without going through the GUI or the client request path.
        /// </summary>
        public static TextCommandResult HandleExecute(TextCommandCallingArgs args)
        {
            // Execute checks nothing beyond the caller and the selection; all refusal logic is
            // left to HandleRequest.
            if (args.Caller.Entity?.Api is not ICoreServerAPI sapi)
            {
                return TextCommandResult.Error("Server API unavailable.");
            }

            if (args.Caller.Player is not IServerPlayer sPlayer)
            {
                return TextCommandResult.Error("Must be run by a player.");
            }

            BlockSelection sel = sPlayer.CurrentBlockSelection;
            if (sel?.Position == null)
            {
                return TextCommandResult.Error("Look at the idol block you want to auto-chisel first.");
            }

            // The template ID stays empty unless the block is a microblock carrying the idol
            // behavior with a stamped ID.
            BlockPos pos = sel.Position;
            string currentTemplateId = "";
            if (sapi.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityMicroBlock micro)
            {
                BEBehaviorIdolTier? behavior = micro.GetBehavior<BEBehaviorIdolTier>();
                if (behavior != null) currentTemplateId = behavior.TemplateId ?? "";
            }

            // An unstamped block passes "novice" to the policy, and a null policy result also
            // falls back to "novice". The packet therefore always carries a tier string.
            string targetTier = IdolAutoChiselPolicy.GetAutoChiselTargetTier(
                !string.IsNullOrEmpty(currentTemplateId)
                    ? IdolMasteryTracker.GetMasteryTier(sPlayer, currentTemplateId)
                    : "novice") ?? "novice";

            IdolTemplateRegistry? registry = RenteVoModSystem.IdolTemplates;
            if (registry == null)
            {
                return TextCommandResult.Error("Template registry unavailable.");
            }

            // Only the block coordinates and target tier are filled in; the template is not sent
            // and is left for the handler to work out from the block.
            IdolAutoChiselRequestPacket packet = new IdolAutoChiselRequestPacket
            {
                X = pos.X,
                Y = pos.Y,
                Z = pos.Z,
                TargetTier = targetTier
            };

            // Drive the carve via the shared HandleRequest path, bypassing the client-network
            // round-trip.
            IdolAutoChiselService.HandleRequest(sapi, registry, sPlayer, packet);

            // The message reports what was dispatched, not the outcome, because HandleRequest
            // returns nothing here.
            string msg = $"Dispatched auto-chisel request " +
                $"(target='{targetTier}', templateId='{(string.IsNullOrEmpty(currentTemplateId) ? "(none)" : currentTemplateId)}'). " +
                $"Check chat for the handler's response.";
            CommandLogHelper.DumpToServerLog(sapi, "idol/autochisel/execute", msg);
            return TestOutput.Success(msg);
        }

        /// <summary>
        /// Formats one diagnose line, for example "  [E] Player knows pattern: ✗FAIL  no WorldData
        /// flag...".
        /// </summary>
        private static void Row(StringBuilder sb, string tag, string label, bool pass, string detail)
        {
            string mark = pass ? "✓" : "✗";
            string verdict = pass ? "PASS" : "FAIL";
            sb.AppendLine($"  [{tag}] {label}: {mark}{verdict}  {detail}");
        }
    }
}
