/*
 * Provides two server-side diagnostic chat-command handlers for chiseled idol blocks, and both
 * inspect the microblock under the calling player's crosshair. One expands the block's voxel
 * cuboids into a 16x16x16 occupancy array and reports fill totals, materials and per-layer counts.
 * The other walks the chisel-guide overlay gates in order and explains which of them fail. Each
 * handler builds its report in a StringBuilder, copies it to the server log through
 * CommandLogHelper under its own tag, and returns the same text as the command result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RenteVo.Gui;
using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands;

/// <summary>
/// Dev/diagnostic commands for the Idol system.
/// </summary>
public static class IdolGuideCommands
{
    /// <summary>
    /// Reports the voxel contents of the chiseled block under the player's crosshair. It fails with
    /// an error result when the caller is not a server player, nothing is targeted, or the target
    /// is not a microblock.
    /// </summary>
    public static TextCommandResult HandleDebugVoxels(TextCommandCallingArgs args)
    {
        // Both casts use as, so a non-server API or a non-server player becomes null and takes the
        // single error return below instead of throwing.
        var sapi = args.Caller.Entity.Api as ICoreServerAPI;
        var player = args.Caller.Player as IServerPlayer;
        if (sapi == null || player == null) return TextCommandResult.Error("Server player required.");

        var sel = player.CurrentBlockSelection;
        if (sel?.Position == null) return TextCommandResult.Error("Look at a chiseled block first.");

        // Only the block entity decides the outcome here, so a plain placed block with no
        // microblock entity is rejected.
        var be = sapi.World.BlockAccessor.GetBlockEntity(sel.Position);
        if (be is not Vintagestory.GameContent.BlockEntityMicroBlock bemb)
            return TextCommandResult.Error("Target is not a chiseled block.");

        var sb = new StringBuilder();
        sb.AppendLine($"Voxel Debug at {sel.Position}:");
        sb.AppendLine($"  Cuboid count: {bemb.VoxelCuboids.Count}");

        if (bemb.BlockIds != null)
        {
            sb.AppendLine($"  Materials ({bemb.BlockIds.Length}):");
            // Each palette index is printed with its resolved block code, or "unknown" when
            // GetBlock returns null, so the raw id stays visible for unresolved entries.
            for (int i = 0; i < bemb.BlockIds.Length; i++)
            {
                var block = sapi.World.GetBlock(bemb.BlockIds[i]);
                sb.AppendLine($"    [{i}] {block?.Code?.ToString() ?? "unknown"} (id={bemb.BlockIds[i]})");
            }
        }

        // Capture raw voxel data
        var interiorVoxels = new bool[4096];
        // The 4096-entry array has one flag per voxel, which is 16 cubed. ExpandCuboids fills it
        // from the cuboid list and CountFilled tallies the set flags, so the totals below count
        // voxels, not cuboids.
        IdolValidator.ExpandCuboids(bemb.VoxelCuboids, interiorVoxels);
        int totalFilled = IdolValidator.CountFilled(interiorVoxels);
        sb.AppendLine($"  Total filled: {totalFilled} / 4096");
        // Example: 1024 filled voxels gives 1024 / 4096 * 100 = 25.0%. The float division keeps
        // fractional percentages that integer division would drop.
        sb.AppendLine($"  Fill %: {totalFilled / 4096f * 100f:F1}%");

        // Show per-layer counts (Y plane: 0-15)
        sb.AppendLine($"  Per-layer (Y=0 bottom, Y=15 top):");
        // Layers are read with the same x + y*16 + z*256 layout as the array, so each y selects
        // one horizontal plane. For x=3, y=2, z=1 the index is 3 + 32 + 256 = 291.
        for (int y = 0; y < 16; y++)
        {
            int layerCount = 0;
            for (int x = 0; x < 16; x++)
                for (int z = 0; z < 16; z++)
                    if (interiorVoxels[x + y * 16 + z * 16 * 16]) layerCount++;
            // Empty layers are skipped, so a block with voxels only in Y=0 to Y=3 prints four
            // layer lines.
            if (layerCount > 0)
                sb.AppendLine($"    Y={y:D2}: {layerCount} voxels");
        }

        // The full report goes to the server log under the idol/debug tag as well as back to the
        // caller.
        CommandLogHelper.DumpToServerLog(sapi, "idol/debug", sb.ToString());
        return TextCommandResult.Success(sb.ToString());
    }

    /// <summary>
    /// Step-by-step diagnostic for the chisel-guide overlay. Walks the player
    /// through every precondition checked before rendering, and reports which
    /// gate (if any) is failing. Server-side only — reads server state and BE data.
    /// </summary>
    public static TextCommandResult HandleGuideDiagnose(TextCommandCallingArgs args)
    {
        var sapi = args.Caller.Entity.Api as ICoreServerAPI;
        var player = args.Caller.Player as IServerPlayer;
        // This is the same server-player requirement as the voxel debug command, and everything
        // after it reads server-side state.
        if (sapi == null || player == null) return TextCommandResult.Error("Server player required.");

        var sb = new StringBuilder();
        sb.AppendLine("Chisel Guide Diagnostic:");

        // ---- Config gate -------------------------------------------------
        bool cfg = RenteVoModSystem.Config.EnableIdolChiselGuide;
        sb.AppendLine($"  Config.EnableIdolChiselGuide: {YesNo(cfg)}");
        // A disabled config ends the walk at once, so none of the later gates are evaluated or
        // printed.
        if (!cfg)
        {
            sb.AppendLine("    . Overlay is disabled in config. Enable it to proceed.");
            CommandLogHelper.DumpToServerLog(sapi, "idol/guide", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        // ---- Held chisel check -------------------------------------------
        var held = player.InventoryManager?.ActiveHotbarSlot;
        bool isChisel = held?.Itemstack?.Item is Vintagestory.GameContent.ItemChisel;
        sb.AppendLine($"  [1] Active hotbar slot is a chisel: {YesNo(isChisel)}");
        // Not holding a chisel is reported but does not stop the walk, so the remaining gates
        // still print. It only counts against the final verdict.
        if (!isChisel)
        {
            var heldCode = held?.Itemstack?.Item?.Code?.ToString() ?? "(empty)";
            sb.AppendLine($"      (currently holding: {heldCode})");
        }

        // ---- Block targeting ---------------------------------------------
        var sel = player.CurrentBlockSelection;
        bool targeting = sel?.Position != null;
        sb.AppendLine($"  [2] Targeting a block: {YesNo(targeting)}");
        // Without a target there is nothing further to inspect. This exit, like the other early
        // exits, returns Success with the partial report rather than an error.
        if (!targeting)
        {
            sb.AppendLine("      . Aim your crosshair at the block you're trying to chisel.");
            CommandLogHelper.DumpToServerLog(sapi, "idol/guide", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        var be = sapi.World.BlockAccessor.GetBlockEntity(sel.Position);
        bool isBracer = be is Vintagestory.GameContent.BlockEntityMicroBlock;
        sb.AppendLine($"  [3] Block is a chiseled microblock: {YesNo(isBracer)}");
        {
            // The block code is printed whether or not the entity is a microblock, which shows
            // what is actually placed when gate [3] fails.
            var blkAtPos = sapi.World.BlockAccessor.GetBlock(sel.Position);
            sb.AppendLine($"      (block code: {blkAtPos?.Code?.ToString() ?? "(none)"})");
        }
        if (!isBracer)
        {
            sb.AppendLine("      . Right-click the block once with the chisel to convert it.");
            sb.AppendLine("        (A plain placed block is not yet a microblock; chiseling it makes it one.)");
            CommandLogHelper.DumpToServerLog(sapi, "idol/guide", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        // ---- Voxel payload -----------------------------------------------
        var fbe = (Vintagestory.GameContent.BlockEntityMicroBlock)be;
        // A null cuboid list counts as zero cuboids and takes the same early exit.
        int voxelCount = fbe.VoxelCuboids?.Count ?? 0;
        sb.AppendLine($"  [4] VoxelCuboids count > 0: {YesNo(voxelCount > 0)} ({voxelCount} cuboids)");
        if (voxelCount == 0)
        {
            sb.AppendLine("      . Block-entity exists but has no voxels; break it and try again.");
            CommandLogHelper.DumpToServerLog(sapi, "idol/guide", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        // Material codes go into a case-insensitive set, so a material used by several palette
        // entries appears once and matching against template requirements ignores case.
        var materials = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (fbe.BlockIds != null)
        {
            foreach (int bid in fbe.BlockIds)
            {
                var b = sapi.World.GetBlock(bid);
                if (b != null) materials.Add(b.Code.ToString());
            }
        }
        sb.AppendLine($"      materials on block: {string.Join(", ", materials)}");

        // ---- Template match ---------------------------------------------
        var templates = RenteVoModSystem.IdolTemplates;
        bool matched = false;
        if (templates != null)
        {
            // Every template is tested and printed, even after one matches, so the report shows
            // the result against each template.
            foreach (var t in templates.AllTemplates)
            {
                bool ok = IdolValidator.MaterialsPresent(t.Value.RequiredMaterials, materials);
                sb.AppendLine($"      vs {t.Key}: {(ok ? "match" : "no")} " +
                    $"(requires {string.Join(" + ", t.Value.RequiredMaterials)})");
                if (ok) matched = true;
            }
        }
        sb.AppendLine($"  [5] Materials match at least one template: {YesNo(matched)}");

        // Pick the first template whose materials match.
        IdolTemplate? pickedTemplate = null;
        if (templates != null)
        {
            // This second pass repeats the MaterialsPresent test in the enumeration order of
            // AllTemplates, and only that first match drives gates [6] to [8].
            foreach (var t in templates.AllTemplates)
            {
                if (IdolValidator.MaterialsPresent(t.Value.RequiredMaterials, materials))
                {
                    pickedTemplate = t.Value;
                    break;
                }
            }
        }

        // ---- Gates after template match --------------------------------
        bool clueUnlocked = false;   // reused for BOTH gate paths (pattern XOR corner clue)
        bool tierResolves = false;
        bool masterGatePasses = false;
        string? targetTier = null;
        string currentMastery = "novice";

        if (pickedTemplate != null)
        {
            // The knowledge source is built from the player and the current calendar hours. It is
            // shared by the corner-totem reveal check and the corner-totem tier check below.
            var src = new ServerPatternKnowledgeSource(player,
                sapi.World.Calendar.TotalHours);

            // Whether the picked template is a corner totem decides which unlock track gates [6]
            // and [8] consult.
            bool isCornerTotem = ShipyardCornerTotemPolicy.IsCornerTotem(
                pickedTemplate.TemplateId);
            if (isCornerTotem)
            {
                // Corner totems are gated by the SHIPYARD-PLACE clue track, NOT a
                // LearnedIdolPattern grant.
                clueUnlocked = GrimoireVisibilityPredicates.ShowPatternRow_ShipyardCornerTotem(src);
                sb.AppendLine($"  [6] Corner-totem revealed (sanctification clue past s0): " +
                    $"{YesNo(clueUnlocked)}");
                if (!clueUnlocked)
                {
                    sb.AppendLine("      -> Advance the shipwright-sanctification clue past s0. " +
                        "(This idol is CLUE-staged, not pattern-granted -- do NOT use " +
                        "'/ra idol pattern grant' for it.)");
                }
            }
            else
            {
                clueUnlocked = IdolPatternRewardOutcome.PlayerKnowsPattern(player,
                    pickedTemplate.TemplateId);
                sb.AppendLine($"  [6] Pattern known for '{pickedTemplate.TemplateId}': " +
                    $"{YesNo(clueUnlocked)}");
                if (!clueUnlocked)
                {
                    sb.AppendLine($"      -> Run '/ra idol pattern grant {pickedTemplate.TemplateId}' " +
                        "(or complete the ritual that rewards it) to unlock the overlay.");
                }
            }

            // Read the block's last-pop-off tier and ruined flag.
            string? lastPopOff = null;
            bool ruined = false;
            // A microblock without the tier behavior is treated as never popped off and not
            // ruined.
            var tierBe = be?.GetBehavior<BEBehaviorIdolTier>();
            if (tierBe != null)
            {
                lastPopOff = tierBe.LastPopOffTier;
                ruined = tierBe.IsRuined;
            }

            // A ruined block forces a null target, so tierResolves is false and the mastery gate
            // is skipped. Otherwise the target is the tier above the last pop-off, and a null or
            // empty result also fails gate [7].
            targetTier = ruined ? null : IdolValidator.GetNextTierUp(lastPopOff);
            tierResolves = !ruined && !string.IsNullOrEmpty(targetTier);
            sb.AppendLine($"  [7] Target tier resolves: {YesNo(tierResolves)} " +
                $"(lastPopOff='{lastPopOff ?? "(none)"}', ruined={ruined}, target='{targetTier ?? "(none)"}')");
            if (!tierResolves)
            {
                if (ruined)
                    sb.AppendLine("      -> Block is ruined. Decorative only, no overlay.");
                else
                    sb.AppendLine("      -> Block is already at master tier (or tier state is corrupt).");
            }

            // Get player mastery and check gate.
            currentMastery = IdolMasteryTracker.GetMasteryTier(player, pickedTemplate.TemplateId);
            // Mastery is fetched before this check so that the skip message can still show it when
            // gate [7] fails. The targetTier! assertions below hold because tierResolves already
            // required a non-empty target.
            if (tierResolves)
            {
                if (isCornerTotem)
                {
                    // No mastery ladder for corner totems; the clue tier IS the level.
                    masterGatePasses = ShipyardCornerTotemPolicy.TierIsUnlocked(src, targetTier!);
                    sb.AppendLine($"  [8] Corner-totem tier '{targetTier}' clue-unlocked: {YesNo(masterGatePasses)} " +
                        $"(no mastery ladder; mastery='{currentMastery}' is not consulted here)");
                    if (!masterGatePasses)
                    {
                        sb.AppendLine("      -> Advance the shipwright-sanctification clue " +
                            "(s1->novice, s2->practiced, s3->skilled, FullyDecoded->master).");
                    }
                }
                else
                {
                    // For ordinary idols the player's mastery rung must cover the target tier, as
                    // decided by IdolValidator.MasteryCoversTier.
                    masterGatePasses = IdolValidator.MasteryCoversTier(currentMastery,
                        targetTier!);
                    sb.AppendLine($"  [8] Mastery '{currentMastery}' covers target '{targetTier}': " +
                        $"{YesNo(masterGatePasses)}");
                    if (!masterGatePasses)
                    {
                        sb.AppendLine("      -> Your mastery rung is below the next-tier target. " +
                            "Level up via pop-offs or use '/ra idol mastery set ...'.");
                    }
                }
            }
            else
            {
                sb.AppendLine($"  [8] Mastery gate: skipped (gate [7] failed); " +
                    $"current mastery='{currentMastery}'.");
            }
        }
        else
        {
            sb.AppendLine("  [6]-[8] Three-gate checks: skipped (no matching template at [5]).");
        }

        // ---- Final verdict -----------------------------------------------
        // ALL gates behind isChisel && targeting && isBracer && voxelCount>0
        // && matched && pickedTemplate != null must pass for the client overlay
        // to be set active. Print one of:
        bool allClientVisible = isChisel && targeting && isBracer && voxelCount > 0
            && matched && pickedTemplate != null
            && clueUnlocked && tierResolves && masterGatePasses;
        // The verdict repeats every gate, including the chisel check that did not end the walk.
        // When all server-side gates pass, the report points to the client as the place left to
        // look.
        if (allClientVisible)
        {
            sb.AppendLine();
            sb.AppendLine("All checks pass. Server thinks the overlay should be active.");
            sb.AppendLine("If you still don't see green/orange wireframes, the problem is");
            sb.AppendLine("client-side (shader / mesh upload). Check the client log for exceptions.");
        }
        else
        {
            sb.AppendLine();
            sb.AppendLine("One or more checks failed. That's why the overlay isn't showing.");
        }

        // Success is returned in both outcomes, so the verdict text, not the result status, tells
        // the caller whether the overlay gates passed.
        CommandLogHelper.DumpToServerLog(sapi, "idol/guide", sb.ToString());
        return TextCommandResult.Success(sb.ToString());
    }

    /// <summary>
    /// Renders each gate result as an upper-case YES or NO so the report lines stay uniform.
    /// </summary>
    private static string YesNo(bool value) => value ? "YES" : "NO";
}
