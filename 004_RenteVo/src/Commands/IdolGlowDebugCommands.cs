/*
 * Three server-side command handlers inspect and repair the dynamic light of chiseled idol blocks.
 * Each builds a text report, writes it to the server log through CommandLogHelper and returns it
 * as the command result. The debugglow handler walks one targeted block entity through the glow
 * pipeline in order: Harmony postfixes, MicroBlockGlowPatch counters, BEBehaviorIdolTier state,
 * template HSV, the patched GetLightHsv result, then stored chunk light. It stops with a
 * successful partial report at the first missing link. Only its last step and cleanglow change
 * world state; probelight only reads, and the handlers share no fields beyond the static counters
 * and RenteVoModSystem.IdolTemplates they read.
 */
using HarmonyLib;
using RenteVo.Compat;
using RenteVo.Idol;
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;


namespace RenteVo.Commands
{
    /// <summary>
    /// Debug subcommands for the idol-glow system.
    /// 
    /// /ra idol debugglow    — Inspects the Harmony patch state of
    ///                         MicroBlockGlowPatch (the dynamic glow
    ///                         mechanism) and everything that feeds it:
    ///                         the behavior, template, stamped HSV,
    ///                         LastPopOffTier, and light levels, then
    ///                         forces a relight at the idol.
    /// /ra idol cleanglow    — Admin command that zeros block light at
    ///                         every position within a radius that has
    ///                         blockLight > 0 but is NOT an active
    ///                         ritual idol, and removes stale
    ///                         LightPositions entries there.
    /// /ra idol probelight   — Shows GetLightLevel breakdown at the
    ///                         targeted block and its neighbors.
    /// 
    /// Server-side only — reads BlockEntity AND BlockAccessor state
    /// server-side.
    /// </summary>
    public static class IdolGlowDebugCommands
    {
        /// <summary>
        /// Handler for /ra idol debugglow.
        /// Reports Harmony patch state, patch counters and dynamic glow
        /// state at the targeted idol.
        /// </summary>
        public static TextCommandResult HandleDebugGlow(TextCommandCallingArgs args)
        {
            // Both the server API and a server-side player are needed, because the report starts
            // from the player's current block selection; any other caller gets an error result.
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (sapi == null || player == null)
            {
                CommandLogHelper.DumpToServerLog(sapi, "idol/debugglow", "Server player required.");
                return TextCommandResult.Error("Server player required.", "");
            }

            // One builder collects every section, so each early return below can hand back
            // everything gathered up to that point.
            var sb = new StringBuilder();
            sb.AppendLine("=== Idol Glow Debug Report ===");
            sb.AppendLine();

            // --- 1. Harmony patch state ---------------------------
            sb.AppendLine("[1] Harmony Patch Status");
            // Only methods whose patch info carries a postfix owned by "rentevo.idolglow" are
            // listed and counted, so a method patched under that id without a postfix is not shown
            // here.
            var patchedMethods = new Harmony("rentevo.idolglow").GetPatchedMethods();
            int patchCount = 0;
            foreach (var method in patchedMethods)
            {
                var patchInfo = Harmony.GetPatchInfo(method);
                if (patchInfo == null) continue;

                bool hasOurPostfix = false;
                foreach (var pf in patchInfo.Postfixes)
                {
                    if (pf.owner == "rentevo.idolglow")
                    {
                        hasOurPostfix = true;
                        break;
                    }
                }
                if (hasOurPostfix)
                {
                    sb.AppendLine($"  ✓ {method.DeclaringType?.Name}.{method.Name}");
                    patchCount++;
                }
            }
            if (patchCount == 0)
            {
                sb.AppendLine("  ✗ NO patches found under HarmonyId 'rentevo.idolglow'!");
                sb.AppendLine("  This means the Harmony patches are not installed at all.");
            }
            else
            {
                sb.AppendLine($"  ({patchCount} patches active)");
            }
            sb.AppendLine();

            // --- 2. MicroBlockGlowPatch counters ------------------------
            sb.AppendLine("[2] MicroBlockGlowPatch Counters");
            // These are static counters on MicroBlockGlowPatch, so they sum over every micro block
            // the patch has handled, not just the one targeted below.
            sb.AppendLine($"  HitCount (glow returned):  {MicroBlockGlowPatch.HitCount}");
            sb.AppendLine($"  BailCount (glow skipped):  {MicroBlockGlowPatch.BailCount}");
            sb.AppendLine($"  LastBailReason: {MicroBlockGlowPatch.LastBailReason}");
            sb.AppendLine();

            // --- 3. Find the targeted idol BE -----------------------
            sb.AppendLine("[3] Targeted Block");
            // From here on each failed lookup still returns Success rather than Error, so the
            // caller sees every section gathered so far plus the line naming where the walk
            // stopped.
            var selection = player.CurrentBlockSelection;
            if (selection?.Position == null)
            {
                sb.AppendLine("  ✗ Not looking at any block.");
                CommandLogHelper.DumpToServerLog(sapi, "idol/debugglow", sb.ToString());
                return TextCommandResult.Success(sb.ToString());
            }

            var pos = selection.Position;
            sb.AppendLine($"  Position: {pos}");

            var be = sapi.World.BlockAccessor.GetBlockEntity(pos);
            if (be == null)
            {
                sb.AppendLine("  ✗ No BlockEntity at this position.");
                CommandLogHelper.DumpToServerLog(sapi, "idol/debugglow", sb.ToString());
                return TextCommandResult.Success(sb.ToString());
            }

            // Only chiseled micro blocks go further; step 8 calls GetLightHsv on this typed
            // reference.
            var beMicro = be as BlockEntityMicroBlock;
            if (beMicro == null)
            {
                sb.AppendLine($"  ✗ BlockEntity is {be.GetType().Name}, not BlockEntityMicroBlock.");
                CommandLogHelper.DumpToServerLog(sapi, "idol/debugglow", sb.ToString());
                return TextCommandResult.Success(sb.ToString());
            }

            sb.AppendLine("  ✓ BlockEntityMicroBlock found");

            // --- 3b. Block at the position ------------------------
            var blockAtPos = sapi.World.BlockAccessor.GetBlock(pos);
            if (blockAtPos != null)
            {
                sb.AppendLine($"  Block: {blockAtPos.Code} (id={blockAtPos.BlockId})");
                sb.AppendLine($"  Block.LightHsv: [{string.Join(",", blockAtPos.LightHsv)}]");
            }

            // --- 4. Behavior state -----------------------------------
            sb.AppendLine();
            sb.AppendLine("[4] BEBehaviorIdolTier");

            // A false IsRitualIdol ends the report a few lines below, while an empty
            // LastPopOffTier only adds a warning and the walk continues.
            var behavior = beMicro.GetBehavior<BEBehaviorIdolTier>();
            if (behavior == null)
            {
                sb.AppendLine("  ✗ No BEBehaviorIdolTier on this BE!");
                sb.AppendLine("  The behavior should be auto-attached to all chiseledblock BEs.");
                CommandLogHelper.DumpToServerLog(sapi, "idol/debugglow", sb.ToString());
                return TextCommandResult.Success(sb.ToString());
            }

            sb.AppendLine($"  ✓ Behavior found");
            sb.AppendLine($"  TemplateId:        '{behavior.TemplateId}'");
            sb.AppendLine($"  IsRitualIdol:      {behavior.IsRitualIdol}");
            sb.AppendLine($"  LastPopOffTier:    '{behavior.LastPopOffTier}'");
            sb.AppendLine($"  IsRuined:          {behavior.IsRuined}");
            sb.AppendLine($"  IsGlowSuppressed:  {behavior.IsGlowSuppressed}");
            sb.AppendLine($"  LastChiselActivityAtMs: {behavior.LastChiselActivityAtMs}");
            if (behavior.Api?.World != null)
            {
                // Elapsed is current world time minus the stamp, e.g. 45000 − 20000 = 25000 ms,
                // which falls inside the 30000 ms printed beside it; that window is only a label
                // here and nothing is compared against it.
                var elapsed = behavior.Api.World.ElapsedMilliseconds - behavior.LastChiselActivityAtMs;
                sb.AppendLine($"  Elapsed since last chisel: {elapsed}ms " +
                              $"(window={30000L}ms)");
            }

            sb.AppendLine();
            if (!behavior.IsRitualIdol)
            {
                sb.AppendLine("  ▶ Not a ritual idol (empty TemplateId). Glow pipeline stops here.");
                CommandLogHelper.DumpToServerLog(sapi, "idol/debugglow", sb.ToString());
                return TextCommandResult.Success(sb.ToString());
            }

            // Not a stop: the template sections still run, but the lookup in step 7 is skipped
            // while the tier is null or empty.
            if (string.IsNullOrEmpty(behavior.LastPopOffTier))
            {
                sb.AppendLine("  ▶ No LastPopOffTier set. Glow patch will bail at the tier check.");
            }

            // --- 5. Template lookup ----------------------------------
            sb.AppendLine("[5] Template Lookup");

            // The registry is a static on the mod system; when it is null no template can be
            // looked up, so the walk ends here.
            var registry = RenteVoModSystem.IdolTemplates;
            if (registry == null)
            {
                sb.AppendLine("  ✗ IdolTemplates registry is NULL!");
                CommandLogHelper.DumpToServerLog(sapi, "idol/debugglow", sb.ToString());
                return TextCommandResult.Success(sb.ToString());
            }

            sb.AppendLine($"  Registry has {registry.Count} templates loaded");

            // On a miss every loaded key is printed in quotes, so the stored TemplateId can be
            // checked against them for stray spaces or spelling.
            var template = registry.Get(behavior.TemplateId);
            if (template == null)
            {
                sb.AppendLine($"  ✗ Template '{behavior.TemplateId}' NOT FOUND in registry!");
                sb.AppendLine("  Available templates:");
                foreach (var kvp in registry.AllTemplates)
                {
                    sb.AppendLine($"    - '{kvp.Key}'");
                }
                CommandLogHelper.DumpToServerLog(sapi, "idol/debugglow", sb.ToString());
                return TextCommandResult.Success(sb.ToString());
            }

            sb.AppendLine($"  ✓ Template '{template.TemplateId}' found");

            // --- 6. Template LightHsv --------------------------------
            sb.AppendLine();
            sb.AppendLine("[6] Template LightHsv");

            // Three checks in order: null, fewer than three bytes, then hue, saturation and
            // brightness at indices 0 to 2; any bytes past index 2 are not shown.
            if (template.LightHsv == null)
            {
                sb.AppendLine("  ✗ LightHsv is NULL!");
                sb.AppendLine("  The template was never given a LightHsv value.");
                sb.AppendLine("  This is the most likely cause of no glow.");
                sb.AppendLine("  The placeholder loader sets it, but /ra idol capture");
                sb.AppendLine("  on a brand-new template does NOT seed a default.");
            }
            else if (template.LightHsv.Length < 3)
            {
                sb.AppendLine($"  ✗ LightHsv has {template.LightHsv.Length} bytes (need >=3)!");
            }
            else
            {
                sb.AppendLine($"  ✓ LightHsv = [{template.LightHsv[0]}, {template.LightHsv[1]}, {template.LightHsv[2]}]");
                sb.AppendLine($"       (hue={template.LightHsv[0]}, sat={template.LightHsv[1]}, masterBright={template.LightHsv[2]})");
            }

            // --- 6b. Behavior BaseLightHsv (what the patch reads) ---
            sb.AppendLine();
            sb.AppendLine("[6b] BaseLightHsv (behavior tree attr)");
            // The stamped copy on the behavior is compared byte by byte with the template's first
            // three bytes; the comparison runs only when both have at least three, so a short
            // template value prints no match line at all.
            var baseHsv = behavior.BaseLightHsv;
            if (baseHsv == null || baseHsv.Length < 3)
            {
                sb.AppendLine("  ✗ BaseLightHsv is NULL/empty on server behavior");
                sb.AppendLine("  This means StampBaseLightHsvFromTemplate() hasn't run");
                sb.AppendLine("  or the template has no LightHsv to stamp.");
            }
            else
            {
                sb.AppendLine($"  ✓ BaseLightHsv = [{baseHsv[0]}, {baseHsv[1]}, {baseHsv[2]}]");
                sb.AppendLine($"       (hue={baseHsv[0]}, sat={baseHsv[1]}, masterBright={baseHsv[2]})");

                var tLight = template.LightHsv;
                if (tLight != null && tLight.Length >= 3)
                {
                    bool matches = baseHsv[0] == tLight[0] &&
                                   baseHsv[1] == tLight[1] &&
                                   baseHsv[2] == tLight[2];
                    sb.AppendLine(matches
                        ? "  ✓ Matches template LightHsv"
                        : "  ✗ MISMATCH with template LightHsv!");
                }
            }

            // --- 7. Compute what GetLightHsvForTier would return for
            //         the behavior's current LastPopOffTier ---------------
            sb.AppendLine();
            sb.AppendLine("[7] GetLightHsvForTier Result");

            // "(null)" is only for display; the lookup below uses the raw tier and runs only when
            // it is non-empty.
            string effectiveTier = behavior.LastPopOffTier ?? "(null)";
            sb.AppendLine($"  Checking tier: '{effectiveTier}'");

            if (!string.IsNullOrEmpty(behavior.LastPopOffTier))
            {
                byte[] result = template.GetLightHsvForTier(behavior.LastPopOffTier);
                if (result == null)
                {
                    sb.AppendLine("  ✗ GetLightHsvForTier returned NULL");
                }
                else
                {
                    sb.AppendLine($"  ✓ Result = [{result[0]}, {result[1]}, {result[2]}]");
                    sb.AppendLine($"       (hue={result[0]}, sat={result[1]}, bright={result[2]})");
                }
            }

            // --- 8. Direct call to GetLightHsv to see what the patch returns ---
            // This is the real test: call the method we patched and see what happens
            sb.AppendLine();
            sb.AppendLine("[8] Direct GetLightHsv Call");

            // The exception is caught so that a throw inside the patched method still lets the
            // light levels and the relight below be reported.
            try
            {
                // This calls the real, patched method, so the bytes shown are what the block
                // returns right now, not a recomputation from the values above.
                byte[] patchResult = beMicro.GetLightHsv(sapi.World.BlockAccessor);
                sb.AppendLine($"  beMicro.GetLightHsv() returned: [{string.Join(",", patchResult)}]");

                // If ALL zeros, the patch didn't change anything - vanilla returned zeros
                bool allZero = true;
                // The flag starts true, so an empty array is also read as no override.
                foreach (var b in patchResult)
                {
                    if (b != 0) { allZero = false; break; }
                }

                if (allZero)
                {
                    sb.AppendLine("  ▶ All zeros -- the Harmony patch is NOT overriding the result!");
                }
                else
                {
                    sb.AppendLine("  ▶ Non-zero -- the Harmony patch IS producing glow values!");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  Exception calling GetLightHsv: {ex.Message}");
            }

            // --- 9. Check block light level at the position ---------
            sb.AppendLine();
            sb.AppendLine("[9] Chunk Light Levels (server-side BlockAccessor)");
            try
            {
                var accessor = sapi.World.BlockAccessor;
                // Four views of the same position are read, but only OnlyBlockLight decides the
                // verdict line; all four are taken before the relight in step 10, so they show the
                // state before this command acted.
                int blockLight = accessor.GetLightLevel(pos, EnumLightLevelType.OnlyBlockLight);
                int sunLight = accessor.GetLightLevel(pos, EnumLightLevelType.OnlySunLight);
                int maxLight = accessor.GetLightLevel(pos, EnumLightLevelType.MaxLight);
                int maxTimeOfDay = accessor.GetLightLevel(pos, EnumLightLevelType.MaxTimeOfDayLight);
                sb.AppendLine($"  OnlyBlockLight: {blockLight}");
                sb.AppendLine($"  OnlySunLight:   {sunLight}");
                sb.AppendLine($"  MaxLight:       {maxLight}");
                sb.AppendLine($"  MaxTimeOfDay:   {maxTimeOfDay}");
                if (blockLight == 0)
                {
                    sb.AppendLine("  ▶ BlockLight is 0! PlaceBlockLight either didn't run or didn't stick.");
                }
                else
                {
                    sb.AppendLine($"  ▶ BlockLight is {blockLight} -- light IS stored in the chunk.");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  Exception reading light level: {ex.Message}");
            }

            // --- 10. Force a relight at the idol ---------------------
            sb.AppendLine();
            sb.AppendLine("[10] ForceRelightAtPosition");
            sb.AppendLine("  Calling ForceRelightAtPosition now...");
            // Runs last, after every reading, so the numbers above describe the light before this
            // relight; a second run of the command reads the light after it.
            behavior.ForceRelightAtPosition();
            sb.AppendLine("  ✓ Called. Check server-log.txt for [RA:Glow] entries.");

            sb.AppendLine();
            sb.AppendLine("=== End Debug Report ===");

            CommandLogHelper.DumpToServerLog(sapi, "idol/debugglow", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        /// <summary>
        /// Handler for /ra idol cleanglow.
        /// 
        /// Admin command that removes LightPositions entries
        /// and zeros block light for ANY position within the given radius
        /// that has blockLight > 0 but is NOT an active ritual idol.
        /// The chunks that were changed are marked modified afterwards.
        ///
        /// Usage: /ra idol cleanglow [radius]
        ///
        /// Default radius is 30 blocks, clamped to 1..100.
        /// </summary>
        public static TextCommandResult HandleCleanGlow(TextCommandCallingArgs args)
        {
            // Unlike the other two handlers, only the server API is required; the scan is centred
            // on the calling entity's position, not on a block selection.
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            if (sapi == null)
                return TextCommandResult.Error("Server player required.", "");

            // A missing or non-integer argument falls back to 30; the value is then clamped, e.g.
            // 0 becomes 1 and 250 becomes 100.
            int radius = args[0] as int? ?? 30;
            if (radius < 1) radius = 1;
            if (radius > 100) radius = 100;

            var center = args.Caller.Entity.Pos.AsBlockPos;
            var accessor = sapi.World.BlockAccessor;
            // The scanned cube holds (2·radius+1)³ positions, 226,981 at the default 30 and
            // 8,120,601 at the maximum 100, all visited in one synchronous pass before the command
            // returns.
            int zeroedCount = 0;
            int staleRemoved = 0;
            int skippedActive = 0;
            // Chunk coordinates are packed into one long so each chunk is recorded once, however
            // many of its positions were zeroed.
            var touchedPackedKeys = new HashSet<long>();
            // A single BlockPos is mutated for every position rather than created per iteration,
            // and it keeps the caller's dimension.
            var probe = new BlockPos(0, 0, 0, center.dimension);

            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    for (int dz = -radius; dz <= radius; dz++)
                    {
                        int wx = center.X + dx;
                        int wy = center.Y + dy;
                        int wz = center.Z + dz;
                        probe.Set(wx, wy, wz);

                        // Check if this position has a BEBehaviorIdolTier
                        // that is an ACTIVE ritual idol. Those are skipped.
                        var be = accessor.GetBlockEntity(probe);
                        // Active means ritual, not ruined and with a non-empty LastPopOffTier;
                        // those keep both their light and their LightPositions entry. Any other
                        // block entity, including a ritual idol with no tier, is cleared like
                        // ordinary space.
                        if (be != null)
                        {
                            var behavior = be.GetBehavior<BEBehaviorIdolTier>();
                            if (behavior != null &&
                                behavior.IsRitualIdol &&
                                !behavior.IsRuined &&
                                !string.IsNullOrEmpty(behavior.LastPopOffTier))
                            {
                                skippedActive++;
                                continue;
                            }
                        }

                        // Positions in chunks the accessor does not return are skipped without
                        // being counted anywhere.
                        var chunk = accessor.GetChunkAtBlockPos(probe);
                        if (chunk == null)
                            continue;

                        // Index of the position within its 32x32x32 chunk.
                        int cx = wx & 31;
                        int cy = wy & 31;
                        int cz = wz & 31;
                        // For world (100, 70, 40) the local position is (4, 6, 8) and idx =
                        // (6·32+8)·32+4 = 6404; the mask also maps negative coordinates into
                        // 0..31, e.g. −1 & 31 = 31.
                        int idx = (cy * 32 + cz) * 32 + cx;

                        // A removal is counted whether or not the position still had light, so
                        // staleRemoved and zeroedCount are independent tallies.
                        if (chunk.LightPositions != null && chunk.LightPositions.Remove(idx))
                            staleRemoved++;

                        // The value is written straight into the chunk's lighting data with no
                        // relight pass, so positions outside the cube keep whatever light had
                        // spread to them.
                        if (chunk.Lighting.GetBlocklight(idx) > 0)
                        {
                            chunk.Lighting.SetBlocklight(idx, 0);
                            zeroedCount++;

                            // Track chunk keys for marking modified later
                            long cKey = ((long)wx >> 5) << 40
                                      | ((long)wy >> 5) << 20
                                      | ((long)wz >> 5 & 0xFFFFF);
                            // Key layout: chunk X from bit 40 up, chunk Y from bit 20, chunk Z in
                            // the low 20 bits; world (100, 70, 40) gives chunk (3, 2, 1) and key
                            // 3<<40 | 2<<20 | 1.
                            touchedPackedKeys.Add(cKey);
                        }
                    }
                }
            }

            // Mark only the chunks we actually touched as modified.
            foreach (long colKey in touchedPackedKeys)
            {
                // The shifts and masks undo the packing, so the example key becomes GetChunk(3, 2,
                // 1); MarkModified is skipped when no chunk comes back.
                int x = (int)(colKey >> 40);
                int y = (int)((colKey >> 20) & 0xFFFFF);
                int z = (int)(colKey & 0xFFFFF);
                var chunk = accessor.GetChunk(x, y, z);
                chunk?.MarkModified();
            }

            // The summary shows the clamped radius, so a request for 500 reports radius=100.
            string result =
                $"Zeroed block light at {zeroedCount} positions, " +
                $"removed {staleRemoved} stale LightPositions entries, " +
                $"skipped {skippedActive} active idols, " +
                $"touched {touchedPackedKeys.Count} chunks " +
                $"(radius={radius}).";

            CommandLogHelper.DumpToServerLog(sapi, "idol/cleanglow", result);
            return TextCommandResult.Success(result);
        }

        /// <summary>
        /// Handler for /ra idol probelight. Shows the GetLightLevel
        /// breakdown at the targeted block (or just above the caller's
        /// feet when nothing is targeted) and the block light of its
        /// neighbors, so we can see whether the position is a light
        /// source itself or is lit by a nearby source.
        /// </summary>
        public static TextCommandResult HandleProbeLight(TextCommandCallingArgs args)
        {
            // Both the API and a server player are needed, since the target normally comes from
            // the player's block selection.
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            if (sapi == null) return TextCommandResult.Error("Server player required.", "");
            var player = args.Caller.Player as IServerPlayer;
            if (player == null) return TextCommandResult.Error("Server player required.", "");

            var sel = player.CurrentBlockSelection;
            BlockPos target;
            if (sel != null)
            {
                // Copied so the Y adjustment below and any later use never change the selection or
                // the entity-derived position.
                target = sel.Position.Copy();
            }
            else
            {
                target = args.Caller.Entity.Pos.AsBlockPos.Copy();
                // Without a selection the block holding the caller's feet is raised by one, e.g.
                // feet at Y 64 probes Y 65.
                target.Y += 1; // feet -> above feet
            }

            var accessor = sapi.World.BlockAccessor;
            var block = accessor.GetBlock(target);

            var sb = new StringBuilder();
            sb.AppendLine($"=== Light Probe at ({target.X}, {target.Y}, {target.Z}) ===");
            // A missing block or code prints "(null)" and id −1 instead of throwing.
            sb.AppendLine($"  Block: {block?.Code?.ToString() ?? "(null)"} (id={block?.BlockId ?? -1})");

            int onlyBlockLight = accessor.GetLightLevel(
                target, EnumLightLevelType.OnlyBlockLight);
            int onlySunLight = accessor.GetLightLevel(
                target, EnumLightLevelType.OnlySunLight);
            int maxLight = accessor.GetLightLevel(
                target, EnumLightLevelType.MaxLight);

            sb.AppendLine($"  BlockLight: {onlyBlockLight}");
            sb.AppendLine($"  SunLight:   {onlySunLight}");
            sb.AppendLine($"  MaxLight:   {maxLight}");

            // Same 32-per-axis local index as cleanglow, so the InChunkIndex printed here is the
            // entry cleanglow would remove from LightPositions.
            var targetChunk = accessor.GetChunkAtBlockPos(target);
            if (targetChunk != null)
            {
                int lx = target.X & 31;
                int ly = target.Y & 31;
                int lz = target.Z & 31;
                int idxInChunk = (ly * 32 + lz) * 32 + lx;
                bool inLightPositions = targetChunk.LightPositions != null &&
                                        targetChunk.LightPositions.Contains(idxInChunk);
                sb.AppendLine($"  InChunkIndex: {idxInChunk}");
                sb.AppendLine($"  In LightPositions: {inLightPositions}");
                // Verdicts in order of precedence: listed in LightPositions with no block light is
                // stale, listed with light is a source, unlisted but lit means the light arrives
                // from another position, and otherwise there is none.
                if (inLightPositions && onlyBlockLight == 0)
                    sb.AppendLine($"  ▶ STALE: in LightPositions but blockLight=0!");
                else if (inLightPositions)
                    sb.AppendLine($"  ▶ Active light source.");
                else if (onlyBlockLight > 0)
                    sb.AppendLine($"  ▶ Illuminated by a nearby source (not self-lit).");
                else
                    sb.AppendLine($"  ▶ No block light here.");
            }
            else
            {
                sb.AppendLine($"  (chunk not loaded)");
            }

            // Check if there's a BEBehaviorIdolTier at the target
            var be = accessor.GetBlockEntity(target);
            if (be != null)
            {
                var behavior = be.GetBehavior<BEBehaviorIdolTier>();
                if (behavior != null)
                {
                    sb.AppendLine($"  IdolTier: templateId={behavior.TemplateId}, " +
                                  $"tier={behavior.LastPopOffTier}, " +
                                  $"isRitual={behavior.IsRitualIdol}, " +
                                  $"isRuined={behavior.IsRuined}");
                    // A null result is reported as no glow; otherwise indices 0 to 2 are printed.
                    var hsv = behavior.ComputeEffectiveLightHsv();
                    if (hsv != null)
                    {
                        sb.AppendLine($"  EffectiveHsv: [{hsv[0]}, {hsv[1]}, {hsv[2]}]");
                    }
                    else
                    {
                        sb.AppendLine($"  EffectiveHsv: null (should not glow)");
                    }
                }
                else
                {
                    sb.AppendLine($"  (has BE, no BEBehaviorIdolTier)");
                }
            }
            else
            {
                sb.AppendLine($"  (no BlockEntity at position)");
            }

            // Neighbor probe: check neighbors' block light
            sb.AppendLine($"  Neighbors (block light):");
            // North and south are −Z and +Z, east and west +X and −X; names are padded to five
            // characters so the values line up in the report.
            var offsets = new (string name, int dx, int dy, int dz)[]
            {
                ("Up   ", 0, 1, 0),
                ("Down ", 0, -1, 0),
                ("North", 0, 0, -1),
                ("South", 0, 0, 1),
                ("East ", 1, 0, 0),
                ("West ", -1, 0, 0),
            };
            // Each neighbour gets a new BlockPos in the target's dimension, and only those with
            // block light above zero are printed, so an empty list under the heading means all six
            // have none.
            foreach (var (nameStr, dx, dy, dz) in offsets)
            {
                var npos = new BlockPos(target.X + dx, target.Y + dy, target.Z + dz, target.dimension);
                int nLight = accessor.GetLightLevel(npos, EnumLightLevelType.OnlyBlockLight);
                if (nLight > 0)
                {
                    sb.AppendLine($"    {nameStr}: {nLight}");
                }
            }

            // As with the other handlers, the same text goes to the server log and back to the
            // caller.
            CommandLogHelper.DumpToServerLog(sapi, "idol/probelight", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }
    }
}
