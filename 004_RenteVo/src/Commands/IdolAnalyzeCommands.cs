using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Commands
{
    /// <summary>
    /// <c>/idol analyze [templateId]</c> -- debug-only breakdown of a chiseled idol block. Walks
    /// each tier (novice/practiced/skilled/master) using the same <see cref="IdolValidator"/>
    /// checks the carving pipeline uses, reporting next-tier match and ruin similarity per tier.
    /// </summary>
    public static class IdolAnalyzeCommands
    {
        /// <summary>Command body for <c>/idol analyze</c>.</summary>
        public static TextCommandResult HandleAnalyze(TextCommandCallingArgs args)
        {
            // The server API is taken from the caller's entity, so callers without an entity are
            // rejected before the player check.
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
                return TextCommandResult.Error("Look at a chiseled block first.");
            }

            BlockEntity bEntity = sapi.World.BlockAccessor.GetBlockEntity(sel.Position);
            if (bEntity is not BlockEntityMicroBlock micro)
            {
                return TextCommandResult.Error("Target is not a chiseled microblock.");
            }

            // Resolve target template: explicit first arg if provided, else the registry's first
            // entry (so the command works on any single-template install).
            IdolTemplateRegistry? registry = RenteVoModSystem.IdolTemplates;
            // An empty registry is rejected up front, so FirstOrDefault below only yields null
            // when the registry is empty.
            if (registry == null || registry.Count == 0)
            {
                return TextCommandResult.Error("No idol templates registered.");
            }

            // An explicit id that is not found falls through to the error that lists the available
            // ids. It does not fall back to the first template.
            string? arg = args[0] as string;
            IdolTemplate? template = !string.IsNullOrEmpty(arg)
                ? registry.Get(arg)
                : registry.AllTemplates.Values.FirstOrDefault();

            if (template == null)
            {
                string available = string.Join(", ", registry.AllTemplates.Keys);
                return TextCommandResult.Error($"Unknown templateId '{arg}'. Available: {available}");
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Idol analyze @ {sel.Position} " +
                $"(template: {template.TemplateId})");
            sb.AppendLine($"  Candidate cuboids: {micro.VoxelCuboids.Count}");
            sb.AppendLine($"  Ruin threshold:    {template.GetRuinThreshold():F2}");

            // Idol behavior state (BEBehaviorIdolTier) — surfaces ruin state and the last
            // popped-off tier alongside the per-tier walk below.
            BEBehaviorIdolTier? idolBehavior = bEntity.GetBehavior<BEBehaviorIdolTier>();
            // The behavior is only reported when IsRitualIdol is set. An attached behavior that is
            // not a ritual idol is described as not tracked.
            if (idolBehavior != null && idolBehavior.IsRitualIdol)
            {
                string ruined = idolBehavior.IsRuined ? "RUINED" : "OK";
                sb.AppendLine($"  BEBehaviorIdolTier: state={ruined} " +
                    $"lastPopOff='{(string.IsNullOrEmpty(idolBehavior.LastPopOffTier) ? "(unset)" : idolBehavior.LastPopOffTier)}' " +
                    $"templateId='{idolBehavior.TemplateId}'");
            }
            else
            {
                sb.AppendLine("  BEBehaviorIdolTier: not tracked (v2 fallback block or behavior not attached)");
            }

            // Walk each tier in hierarchy order. Tiers without canonical data fall back to
            // master via GetCanonicalVoxelsForTier; surface that so the builder knows which
            // tiers are real and which are reused.
            string[] tierOrder = { "novice", "practiced", "skilled", "master" };
            // Each tier is checked independently against the same candidate voxels, so several
            // tiers can report EXACT or RUINED at once.
            foreach (string tier in tierOrder)
            {
                AppendTierReport(sb, micro.VoxelCuboids, template, tier);
            }

            CommandLogHelper.DumpToServerLog(sapi, "idol/analyze", sb.ToString());
            return TestOutput.Success(sb.ToString());
        }

        private static void AppendTierReport(
            StringBuilder sb,
            IList<uint> candidateCuboids,
            IdolTemplate template,
            string tier)
        {
            uint[] canonical = template.GetCanonicalVoxelsForTier(tier);
            // The fallback flag is read from whether per-tier data exists, not from what
            // GetCanonicalVoxelsForTier returned. That way the label still shows when the master
            // voxels are reused.
            bool isFallback = !template.TierCanonicalVoxels.ContainsKey(tier);

            sb.AppendLine($"  [{tier}]{(isFallback ? " (no per-tier data; using master)" : "")}");

            // The next-tier match and the ruin similarity each report their own best rotation, and
            // the two may differ.
            NextTierCheckResult nextResult = IdolValidator.CheckNextTier(candidateCuboids, canonical);
            string nextMark = nextResult.IsExactMatch ? "✓" : "✗";
            string nextVerdict = nextResult.IsExactMatch ? "EXACT" : "no-match";
            sb.AppendLine($"    next-tier: {nextMark}{nextVerdict} " +
                $"voxels={nextResult.CandidateFilled}/{nextResult.CanonicalFilled} " +
                $"rot={nextResult.BestRotation}");

            RuinCheckResult ruinResult = IdolValidator.CheckRuinThreshold(
                candidateCuboids, canonical, template.GetRuinThreshold());
            string ruinMark = ruinResult.IsRuined ? "✗" : "✓";
            string ruinVerdict = ruinResult.IsRuined ? "RUINED" : "ok";
            sb.AppendLine($"    ruin-check: {ruinMark}{ruinVerdict} " +
                $"similarity={ruinResult.Similarity:F3} threshold={ruinResult.RuinThreshold:F2} " +
                $"rot={ruinResult.BestRotation}");
        }
    }
}
