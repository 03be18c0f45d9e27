/*
 * Server-side command handlers for testing the madness-consecration ritual. They validate the
 * caller, read shared static state on RenteVoModSystem (Rituals, ActionHosts, Lockouts, Config,
 * LeyLineCooldowns, SiteWatcher) and log every outcome through CommandLogHelper before returning a
 * TestOutput result. HandleMadness resolves a ritual definition, builds a MadnessConsecrationHost
 * at the caller's block and registers it in ActionHosts only if Begin succeeds. HandleMadnessCheck
 * runs the same kinds of setup gates as text PASS/FAIL lines without creating a host.
 * HandleLockout locks a small cube for ten seconds, and HandleMadnessStructure builds a stone
 * chamber with lanterns and a firepit for the chamber and lantern probes to find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// madness handler: creates a madness-consecration ritual host at
    /// the caller's current position and tries to begin it. Useful after
    /// tweaking ritual JSON or nudging the world around to re-trigger
    /// the spawn gates.
    /// </summary>
    public static class RitualMadnessCommands
    {
        /// <summary>
        /// Checks run in a fixed order: player caller, non-empty registry, ritual resolution, block
        /// position, ActionHosts presence, then host creation. The first failing check logs its
        /// message and returns an Error, so no host is ever built from partial input.
        /// </summary>
        public static TextCommandResult HandleMadness(TextCommandCallingArgs args)
        {
            // A console or non-player caller fails the cast; the log then uses the caller entity's
            // API if there is one, which may be null.
            var player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                var emptyApi = args.Caller.Entity?.Api as ICoreServerAPI;
                const string msg = "madness must be invoked by a player.";
                CommandLogHelper.DumpToServerLog(emptyApi, "madness", msg);
                return TestOutput.Error(msg);
            }

            // The single optional argument is the ritual id; null, empty or whitespace selects the
            // alphabetical fallback below.
            var requestedId = (string)args[0];
            var rituals = RenteVoModSystem.Rituals;

            // Rejecting an empty registry here means the fallback's First() further down always
            // has at least one key to take.
            if (rituals.Count == 0)
            {
                var api = player.Entity.World.Api as ICoreServerAPI;
                const string msg = "RitualRegistry is empty. Load a ritual definition first.";
                CommandLogHelper.DumpToServerLog(api, "madness", msg);
                return TestOutput.Error(msg);
            }

            var api2 = player.Entity.World.Api as ICoreServerAPI;

            // Resolve the ritual definition: explicit id, or the first one alphabetically.
            RitualDefinition def;
            if (!string.IsNullOrWhiteSpace(requestedId))
            {
                def = rituals.Get(requestedId);
                if (def == null)
                {
                    var msg = $"Unknown ritual '{requestedId}'. Try /ra listrituals.";
                    CommandLogHelper.DumpToServerLog(api2, "madness", msg);
                    return TestOutput.Error(msg);
                }
            }
            else
            {
                // Keys are sorted with the default string comparer, so with keys "beta" and
                // "alpha" the fallback is "alpha". A null from Get here means the key list and the
                // lookup disagree.
                var first = rituals.AllDefinitions.Keys.OrderBy(k => k).First();
                def = rituals.Get(first);
                if (def == null)
                {
                    var msg = $"Failed to resolve fallback ritual '{first}'. Registry is inconsistent.";
                    CommandLogHelper.DumpToServerLog(api2, "madness", msg);
                    return TestOutput.Error(msg);
                }
            }

            // Both the entity and its position are null-checked, so a caller without a spawned
            // entity ends here and does not throw.
            var pos = player.Entity?.Pos?.AsBlockPos;
            if (pos == null)
            {
                const string msg = "madness: caller has no block position.";
                CommandLogHelper.DumpToServerLog(api2, "madness", msg);
                return TestOutput.Error(msg);
            }

            // Log + bail cleanly if the ActionHosts registry is missing.
            if (RenteVoModSystem.ActionHosts == null)
            {
                const string msg = "ActionHosts registry is not initialised. This should only happen on client.";
                CommandLogHelper.DumpToServerLog(api2, "madness", msg);
                return TestOutput.Error(msg);
            }

            // The host gets the server API, the caller's block as its position, the caller's UID
            // and the resolved definition; it is not yet in ActionHosts.
            var host = new MadnessConsecrationHost(api2, pos, player.PlayerUID, def);
            bool started;
            try
            {
                // Begin can either throw or return false; both paths dispose the host and return
                // an Error, so only a started host goes on.
                started = host.Begin();
            }
            catch (Exception ex)
            {
                // Disposing before returning releases whatever the half-started host set up, and
                // the host never reaches ActionHosts.
                host.Dispose();
                var msg = "madness: Begin() threw: " + ex.Message;
                CommandLogHelper.DumpToServerLog(api2, "madness", msg);
                return TestOutput.Error(msg);
            }

            if (!started)
            {
                // The refusal message reports the phase that host.State shows after Dispose, as
                // the only hint without ritual event logging.
                host.Dispose();
                var msg =
                    $"madness: Begin() refused to start (phase={host.State.Phase}). " +
                    $"Enable Config.LogRitualEvents for detailed gate reasons.";
                CommandLogHelper.DumpToServerLog(api2, "madness", msg);
                return TestOutput.Error(msg);
            }

            // Registration happens only after a successful Begin; the reported count includes this
            // new host.
            RenteVoModSystem.ActionHosts.Add(host);
            var success =
                $"madness: started '{def.Id}' at {pos} " +
                $"(phase={host.State.Phase}, active action hosts={RenteVoModSystem.ActionHosts.Count}).";
            CommandLogHelper.DumpToServerLog(api2, "madness", success);
            return TestOutput.Success(success);
        }

        // -------------------------------------------------------------
        // /madness lockout
        //
        // Test helper: locks the 3x3x3 cube of blocks centred on the
        // caller's current position for a short window. Subsequent
        // break / place / use attempts inside the region are blocked
        // by the lockout service. Useful for verifying
        // interaction lockout behaviour in-game.
        // -------------------------------------------------------------

        public static TextCommandResult HandleLockout(TextCommandCallingArgs args)
        {
            // The service is checked before the caller, so on a side without Lockouts even a valid
            // player gets this error.
            var svc = RenteVoModSystem.Lockouts;
            if (svc == null)
            {
                const string msg = "lockout: Lockouts service is not initialised (server-side only).";
                CommandLogHelper.DumpToServerLog(args.Caller.Entity?.Api as ICoreServerAPI, "madness/lockout", msg);
                return TestOutput.Error(msg);
            }

            // A console caller has no player entity and therefore no position to lock around.
            var player = args.Caller.Player;
            if (player?.Entity == null)
            {
                const string msg = "lockout: caller has no entity (console call?).";
                CommandLogHelper.DumpToServerLog(args.Caller.Entity?.Api as ICoreServerAPI, "madness/lockout", msg);
                return TestOutput.Error(msg);
            }

            var pos = player.Entity.Pos.AsBlockPos;

            // Build the 3x3x3 cube around the player's block position.
            var cells = new HashSet<(int, int, int)>();
            // Three nested offsets from -1 to 1 give 27 cells; for a player at (10, 64, -3) they
            // cover x 9..11, y 63..65 and z -4..-2.
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
            {
                cells.Add((pos.X + dx, pos.Y + dy, pos.Z + dz));
            }

            var api = player.Entity.World.Api as ICoreServerAPI;
            // The expiry is absolute world time in seconds: at 120000 ms elapsed, now is 120.0 and
            // the lock ends at 130.0.
            double nowSeconds = api.World.ElapsedMilliseconds / 1000.0;
            const double durationSeconds = 10.0;

            // LockoutAccessFlags.All is passed so every kind of access named in the header is
            // blocked for the whole cube.
            svc.Lock(cells, LockoutAccessFlags.All, nowSeconds + durationSeconds, null);

            var success = $"lockout: locked 3x3x3 region at ({pos.X},{pos.Y},{pos.Z}) for {durationSeconds:F0}s. " +
                          $"Try breaking/placing/using blocks in the region.";
            CommandLogHelper.DumpToServerLog(api, "madness/lockout", success);
            return TestOutput.Success(success);
        }

        // -------------------------------------------------------------
        // /madness check  [ritualId]
        //
        // Diagnostic: runs the chamber probe and the other setup gates
        // against the player's current position WITHOUT spawning a host.
        // Prints a clear PASS/FAIL summary of every evaluation gate so the
        // player can see what is blocked and why.
        // -------------------------------------------------------------

        public static TextCommandResult HandleMadnessCheck(TextCommandCallingArgs args)
        {
            // Unlike HandleMadness, a player whose Entity is null is also rejected here, because
            // position and world are read from it.
            var player = args.Caller.Player as IServerPlayer;
            if (player?.Entity == null)
            {
                var check01 = args.Caller.Entity?.Api as ICoreServerAPI;
                const string msg = "check: must be invoked by a player.";
                CommandLogHelper.DumpToServerLog(check01, "madness/check", msg);
                return TestOutput.Error(msg);
            }

            var api = player.Entity.World.Api as ICoreServerAPI;
            var pos = player.Entity.Pos.AsBlockPos;
            if (pos == null)
            {
                const string msg = "check: caller has no block position.";
                CommandLogHelper.DumpToServerLog(api, "madness/check", msg);
                return TestOutput.Error(msg);
            }

            var rituals = RenteVoModSystem.Rituals;
            // An empty registry is not an error here; it becomes a FAIL line in the report
            // instead.
            var requestedId = (string)args[0];

            // Resolve ritual definition.
            RitualDefinition? def = null;
            // def stays null when the requested id is unknown or when no id is given and the
            // registry is empty.
            if (!string.IsNullOrWhiteSpace(requestedId))
            {
                def = rituals.Get(requestedId);
            }
            else if (rituals.Count > 0)
            {
                var first = rituals.AllDefinitions.Keys.OrderBy(k => k).First();
                def = rituals.Get(first);
            }

            var sb = new StringBuilder();
            sb.AppendLine($"Madness Consecration -- Setup Diagnostic @ ({pos.X}, {pos.Y}, {pos.Z})");
            sb.AppendLine(new string('-', 60));

            // 1) Ritual definition
            if (def == null)
            {
                // The message picks by registry size, so a requested id on an empty registry is
                // reported as an empty registry, not an unknown id.
                sb.AppendLine("  [FAIL] Ritual definition: " +
                    (rituals.Count == 0
                        ? "RitualRegistry is empty -- no JSON in config/rituals/."
                        : $"Unknown ritual '{requestedId}'."));
                var earlyEnd1 = sb.ToString();
                CommandLogHelper.DumpToServerLog(api, "madness/check", earlyEnd1);
                // The diagnostic returns Success even with a FAIL line, because the report itself
                // was produced. It stops early because the ley-line gate below reads def.Site.
                return TestOutput.Success(earlyEnd1);
            }
            sb.AppendLine($"  [PASS] Ritual definition: '{def.Id}' loaded.");

            // 2) Charging chamber
            var probe = WorldRegionProbe.ProbeChamber(api.World, pos, 1000, 10, 3, 3);
            // FailureReason None is the only pass condition; the other probe fields are printed
            // either way so a failed probe still shows how far it got.
            if (probe.FailureReason == ChamberFailureReason.None)
            {
                sb.AppendLine($"  [PASS] Chamber: enclosed={probe.IsEnclosed}, " +
                    $"stone={probe.WallsAreStone}, depth={probe.Depth}, " +
                    $"footprint={probe.FootprintX}x{probe.FootprintZ}, " +
                    $"cells={probe.CellsVisited}.");
            }
            else
            {
                sb.AppendLine($"  [FAIL] Chamber: {probe.FailureReason} " +
                    $"(enclosed={probe.IsEnclosed}, stone={probe.WallsAreStone}, " +
                    $"depth={probe.Depth}, footprint={probe.FootprintX}x{probe.FootprintZ}, " +
                    $"cells={probe.CellsVisited}).");
            }

            // 3) Lantern line
            if (probe.FailureReason == ChamberFailureReason.None)
            {
                // The lantern search scans probe.InteriorCells, so it runs only when the chamber
                // passed; "copper" is the outer-lantern material, matching the FAIL hint below.
                var triple = WorldRegionProbe.FindLanternLine(api.World, probe.InteriorCells, "copper");
                if (triple.HasValue)
                {
                    var line = triple.Value;
                    sb.AppendLine($"  [PASS] Lantern line: axis={line.Axis}, " +
                        $"center=({line.Center.Item1},{line.Center.Item2},{line.Center.Item3}).");
                }
                else
                {
                    // Count how many lanterns are actually in the interior.
                    var bAccessor = api.World.BlockAccessor;
                    // One BlockPos is reused for every interior cell; lanterns of any material are
                    // counted, so a count of three with no valid line points to placement or
                    // material.
                    var tmp = new BlockPos(0, 0, 0);
                    int lanternCount = 0;
                    foreach (var (x, y, z) in probe.InteriorCells)
                    {
                        tmp.Set(x, y, z);
                        if (bAccessor.GetBlockEntity(tmp) is Vintagestory.GameContent.BELantern) lanternCount++;
                    }
                    sb.AppendLine($"  [FAIL] Lantern line: no valid collinear triple " +
                        $"(found {lanternCount} lantern(s) in interior). " +
                        $"Need 2 copper outer + 1 non-copper center, all in a line.");
                }
            }
            else
            {
                sb.AppendLine("  [SKIP] Lantern line: skipped (chamber check failed).");
            }

            // 4) Evening
            var cal = api.World.Calendar;
            // With 24 hours per day and HourOfDay 18, dayFraction is 0.75, inside the window of
            // about 0.708 to 0.917.
            float dayFraction = cal.HourOfDay / cal.HoursPerDay;
            const float EraHourStart = 17f;
            const float EraHourEnd = 22f;
            // The window is half-open: hour 17.0 passes and 22.0 fails. The bounds divide by 24
            // while dayFraction divides by HoursPerDay.
            bool inEvening = dayFraction >= EraHourStart / 24f && dayFraction < EraHourEnd / 24f;
            if (inEvening)
            {
                sb.AppendLine($"  [PASS] Evening: hour={cal.HourOfDay:F1} " +
                    $"(dayFrac={dayFraction:F3}, window=[{EraHourStart/24f:F3}..{EraHourEnd/24f:F3}]).");
            }
            else
            {
                sb.AppendLine($"  [FAIL] Evening: hour={cal.HourOfDay:F1} " +
                    $"(dayFrac={dayFraction:F3}, need [{EraHourStart/24f:F3}..{EraHourEnd/24f:F3}]).");
            }

            // 5) Ley-line intensity
            var cfg = RenteVoModSystem.Config;
            // Intensity depends only on the world seed, X and Z plus config tuning, so the
            // caller's height has no effect.
            float mag = (float)LeyLineSystem.GetIntensityAt(
                api.World.Seed, pos.X, pos.Z,
                cfg.LeyLineTileSize, cfg.LeyLineCoreRadius, cfg.LeyLineFalloffRadius, cfg.LeyLineJitter);
            // A ritual's own MinLeyLineIntensity overrides the config default; only when it is
            // null does LeyLineMinIntensity apply.
            var minMag = def.Site.MinLeyLineIntensity ?? cfg.LeyLineMinIntensity;
            if (mag >= minMag)
            {
                sb.AppendLine($"  [PASS] Ley-line intensity: {mag:F3} " +
                    $"(min={minMag:F3}).");
            }
            else
            {
                sb.AppendLine($"  [FAIL] Ley-line intensity: {mag:F3} " +
                    $"(need >= {minMag:F3}).");
            }

            // 6) Ley-line cooldown
            double cdRemaining = 0;
            var cooldowns = RenteVoModSystem.LeyLineCooldowns;
            // With no cooldown service or a cooldown length of zero or less, cdRemaining stays 0
            // and the gate reads as ready.
            if (cooldowns != null && cfg.LeyLineCooldownDays > 0f)
            {
                cdRemaining = cooldowns.GetCooldownRemaining(
                    api.World.Seed, pos.X, pos.Z,
                    api.World.Calendar.TotalDays,
                    cfg.LeyLineCooldownDays, cfg.LeyLineTileSize, cfg.LeyLineJitter);
            }

            if (cdRemaining <= 0)
            {
                sb.AppendLine("  [PASS] Ley-line cooldown: ready.");
            }
            else
            {
                sb.AppendLine($"  [FAIL] Ley-line cooldown: {cdRemaining:F1} days remaining.");
            }

            // 7) Unimplemented gates
            if (cfg.BypassUnimplementedSnapshotGates)
            {
                // Both branches only inform; the flag does not change any PASS or FAIL line above.
                sb.AppendLine("  [INFO] BypassUnimplementedSnapshotGates is ON " +
                    "(moon, temperature, nearby-blocks, components are auto-satisfied).");
            }
            else
            {
                sb.AppendLine("  [INFO] BypassUnimplementedSnapshotGates is OFF " +
                    "(all gates enforced -- some may not have upstream data yet).");
            }

            // 8) State summary
            var hosts = RenteVoModSystem.ActionHosts;
            bool anyActive = false;
            // Each host is compared by squared distance to avoid a square root; 400 is 20 squared.
            // An offset of (12, 0, 16) gives 144 + 256 = 400 and is not counted, as the test is
            // strictly less.
            if (hosts != null && hosts.Count > 0)
            {
                foreach (var h in hosts)
                {
                    // Check if any active host is near the site (within 20 blocks).
                    var hx = pos.X - h.Epicentre.X;
                    var hy = pos.Y - h.Epicentre.Y;
                    var hz = pos.Z - h.Epicentre.Z;
                    if (hx * hx + hy * hy + hz * hz < 400)
                    {
                        anyActive = true;
                        // Charging and Cooldown show elapsed seconds, Cooldown also the configured
                        // budget; any other phase prints its enum name.
                        var phaseStr = h.State.Phase switch
                        {
                            RitualPhase.Charging => $"Charging (elapsed={h.State.ChargeElapsedSeconds:F0}s)",
                            RitualPhase.Climax => "Climax in progress",
                            RitualPhase.Cooldown => $"Failure cooldown (elapsed={h.State.CooldownElapsedSeconds:F0}s / budget={cfg.FailureCooldownSeconds:F0}s)",
                            _ => $"{h.State.Phase}",
                        };
                        sb.AppendLine($"  [WARN] Active ritual host nearby: {phaseStr} " +
                            $"at ({h.Epicentre.X}, {h.Epicentre.Y}, {h.Epicentre.Z}).");
                    }
                }
            }
            // Several nearby hosts each add a WARN line; the PASS line appears only when none was
            // within range.
            if (!anyActive)
            {
                sb.AppendLine("  [PASS] No active ritual host nearby.");
            }

            var siteWatcher = RenteVoModSystem.SiteWatcher;
            // The watch-list count is only shown when non-zero and takes part in no gate.
            if (siteWatcher != null && siteWatcher.WatchedCount > 0)
            {
                sb.AppendLine($"  [INFO] SiteWatcher has {siteWatcher.WatchedCount} site(s) on watch list.");
            }

            sb.AppendLine(new string('-', 60));

            // The whole report is logged and returned as a single multi-line string.
            var end1 = sb.ToString();
            CommandLogHelper.DumpToServerLog(api, "madness/check", end1);
            return TestOutput.Success(end1);
        }

        // -------------------------------------------------------------
        // /madness structure
        //
        // Dev helper: builds a chamber with the given interior size
        // (X-Y-Z) and 3-block-thick walls, floor and ceiling next to the
        // player, then places a copper/bismuth/copper lantern line and a
        // lit firepit inside. Optional mode: randomstone or wrongstone.
        // Intended for testing the charging-chamber probe.
        // -------------------------------------------------------------

        public static TextCommandResult HandleMadnessStructure(TextCommandCallingArgs args)
        {
            // Format: "5-3-5" = interior 5 wide x 3 tall x 5 deep.
            var dimStr = (string)args.Parsers[0].GetValue();
            // The mode parser is optional; a missing or null value becomes an empty string, which
            // selects the granite default.
            var modeStr = args.Parsers.Count > 1 ? (string)args.Parsers[1].GetValue() : "";
            modeStr = modeStr ?? "";
            // Lower-casing lets "RandomStone" or "WRONGSTONE" select the same modes.
            var mode = modeStr.ToLowerInvariant();

            // Parse X-Y-Z.
            var dims = dimStr.Split('-');
            // "5-3-5" splits into three positive values and passes; "5-3" has two parts, "0-3-3"
            // has a zero, and "-1-3-3" splits into four parts, so all three fail.
            if (dims.Length != 3
                || !int.TryParse(dims[0], out int intX)
                || !int.TryParse(dims[1], out int intY)
                || !int.TryParse(dims[2], out int intZ)
                || intX < 1 || intY < 1 || intZ < 1)
            {
                var structure01 = args.Caller.Entity?.Api as ICoreServerAPI;
                const string msg = "structure: expected dimensions as X-Y-Z (e.g. 3-3-3). Each value must be a positive integer.";
                CommandLogHelper.DumpToServerLog(structure01, "madness/structure", msg);
                return TestOutput.Error(msg);
            }

            var player = args.Caller.Player;
            if (player?.Entity == null)
            {
                var structure01 = args.Caller.Entity?.Api as ICoreServerAPI;
                const string msg = "structure: caller has no entity.";
                CommandLogHelper.DumpToServerLog(structure01, "madness/structure", msg);
                return TestOutput.Error(msg);
            }
            var api = player.Entity.World.Api as ICoreServerAPI;

            // Container dimensions = interior + 3 on each side.
            int containerX = intX + 6;
            // For "5-3-5" the box is 11 by 9 by 11, so 1089 cells are written before the interior
            // is cleared.
            int containerY = intY + 6;
            int containerZ = intZ + 6;
            const int wallThickness = 3;

            // Resolve wall-fill blocks.
            var bAccessor = api.World.BlockAccessor;
            var allBlocks = api.World.Blocks;
            List<Block> stonePool = new();
            Block? woodBlock = null;
            string modeLabel = "granite";

            // Any mode other than these two falls to the granite branch, and the label then stays
            // "granite".
            if (mode == "randomstone" || mode == "wrongstone")
            {
                // Collect all full-cube stone and ore blocks (stairs, slabs, paths etc. are excluded).
                foreach (var block in allBlocks)
                {
                    if (block == null || block.Code == null) continue;
                    if (block.Code.Domain != "game") continue;
                    var mat = block.BlockMaterial;
                    // EnumBlockMaterial.Stone = 6, EnumBlockMaterial.Ore = 7
                    if (mat == Vintagestory.API.Common.EnumBlockMaterial.Stone || mat == Vintagestory.API.Common.EnumBlockMaterial.Ore)
                    {
                        // Requiring all six sides solid drops partial blocks; the path filter
                        // below removes the rest by code name.
                        if (!block.SideSolid.All) continue;
                        var code = block.Code.Path;
                        // Exclude non-cube solid blocks: stairs, slabs, paths, etc.
                        if (code.Contains("stair") || code.Contains("slab") || code.Contains("path") || code.Contains("creative")) continue;
                        stonePool.Add(block);
                    }
                }
                // Both random modes share this pool, so an empty pool fails before any block is
                // placed.
                if (stonePool.Count == 0)
                {
                    const string msg = "structure: could not find any Stone/Ore blocks for randomstone mode.";
                    CommandLogHelper.DumpToServerLog(api, "madness/structure", msg);
                    return TestOutput.Error(msg);
                }
                modeLabel = mode;
                if (mode == "wrongstone")
                {
                    // Resolve a wood block for sabotage.
                    var oakWood = api.World.GetBlock(new AssetLocation("game", "planks-oak-we"));
                    // The named oak planks are tried first; the loop takes the first game-domain
                    // Wood block with at least one solid side.
                    if (oakWood != null) woodBlock = oakWood;
                    // Fallback: grab any Wood material block.
                    if (woodBlock == null)
                    {
                        foreach (var block in allBlocks)
                        {
                            if (block == null || block.Code == null) continue;
                            if (block.BlockMaterial == Vintagestory.API.Common.EnumBlockMaterial.Wood
                                && block.SideSolid.Any
                                && block.Code.Domain == "game")
                            {
                                woodBlock = block;
                                break;
                            }
                        }
                    }
                    if (woodBlock == null)
                    {
                        const string msg = "structure: could not resolve a Wood-material block for wrongstone mode.";
                        CommandLogHelper.DumpToServerLog(api, "madness/structure", msg);
                        return TestOutput.Error(msg);
                    }
                }
            }
            else
            {
                // Default: granite only.
                var graniteBlock = api.World.GetBlock(new AssetLocation("game", "rock-granite"));
                // Granite is preferred; the fallbacks first take any game "rock-" Stone block,
                // then any game Stone block.
                if (graniteBlock == null)
                {
                    // Fallback: any rock-* Stone material block.
                    foreach (var block in allBlocks)
                    {
                        if (block == null || block.Code == null) continue;
                        if (block.BlockMaterial == Vintagestory.API.Common.EnumBlockMaterial.Stone
                            && block.Code.Domain == "game" && block.Code.Path.StartsWith("rock-"))
                        {
                            graniteBlock = block;
                            break;
                        }
                    }
                }
                if (graniteBlock == null)
                {
                    // Last resort: any Stone-material block.
                    foreach (var block in allBlocks)
                    {
                        if (block == null || block.Code == null) continue;
                        if (block.BlockMaterial == Vintagestory.API.Common.EnumBlockMaterial.Stone
                            && block.Code.Domain == "game")
                        {
                            graniteBlock = block;
                            break;
                        }
                    }
                }
                if (graniteBlock == null)
                {
                    const string msg = "structure: could not find any Stone-material block in the game domain.";
                    CommandLogHelper.DumpToServerLog(api, "madness/structure", msg);
                    return TestOutput.Error(msg);
                }
                // The default pool holds exactly one block, which the wall loop reads as
                // stonePool[0].
                stonePool.Add(graniteBlock);
            }

            var basePos = player.Entity.Pos.AsBlockPos;
            // The chamber's minimum corner sits five blocks along +X from the player at the
            // player's own height, and the box grows toward +X, +Y and +Z.
            var originX = basePos.X + 5;
            var originY = basePos.Y;
            var originZ = basePos.Z;

            // A copy is moved around so the player's block position is left unchanged.
            var tmpPos = basePos.Copy();

            // RNG for random stone selection.
            var rng = new Random();

            // Collect candidate positions for wood sabotage (wall cells).
            var interiorCells = new List<(int, int, int)>();

            // Stays empty unless a wood block is actually placed in wrongstone mode.
            var failReason = "";

            // A cell is interior when every offset lies in [3, 3 + size); with interior width 5
            // that is dx 3 to 7, and dx 0 to 2 and 8 to 10 are wall.
            for (int dx = 0; dx < containerX; dx++)
            {
                for (int dy = 0; dy < containerY; dy++)
                {
                    for (int dz = 0; dz < containerZ; dz++)
                    {
                        bool inside =
                            dx >= wallThickness && dx < wallThickness + intX
                            && dy >= wallThickness && dy < wallThickness + intY
                            && dz >= wallThickness && dz < wallThickness + intZ;

                        tmpPos.Set(originX + dx, originY + dy, originZ + dz);

                        if (inside)
                        {
                            // Interior is filled for now and cleared to air below.
                            var airBlock = stonePool[rng.Next(stonePool.Count)];
                            bAccessor.SetBlock(airBlock.BlockId, tmpPos);
                        }
                        else
                        {
                            // Wall / floor / ceiling.
                            if (mode == "randomstone" || mode == "wrongstone")
                            {
                                var stoneBlock = stonePool[rng.Next(stonePool.Count)];
                                bAccessor.SetBlock(stoneBlock.BlockId, tmpPos);
                                if (mode == "wrongstone")
                                {
                                    // In wrongstone mode every wall, floor and ceiling cell is
                                    // recorded, so the wood can land on any face of the shell.
                                    interiorCells.Add((originX + dx, originY + dy, originZ + dz));
                                }
                            }
                            else
                            {
                                var stoneBlock = stonePool[0];
                                bAccessor.SetBlock(stoneBlock.BlockId, tmpPos);
                            }
                        }
                    }
                }
            }

            // Wrongstone: replace one random wall cell with wood.
            if (mode == "wrongstone" && woodBlock != null && interiorCells.Count > 0)
            {
                // One recorded cell is picked at random and its coordinates go into the final
                // message.
                var (wx, wy, wz) = interiorCells[rng.Next(interiorCells.Count)];
                tmpPos.Set(wx, wy, wz);
                bAccessor.SetBlock(woodBlock.BlockId, tmpPos);
                failReason = $"({wx},{wy},{wz})";
            }

            // Clear interior to air.
            int airForInterior = 0;
            // Only the interior range is visited, writing block id 0 to each cell.
            for (int dx = wallThickness; dx < wallThickness + intX; dx++)
            {
                for (int dy = wallThickness; dy < wallThickness + intY; dy++)
                {
                    for (int dz = wallThickness; dz < wallThickness + intZ; dz++)
                    {
                        tmpPos.Set(originX + dx, originY + dy, originZ + dz);
                        bAccessor.SetBlock(airForInterior, tmpPos);
                    }
                }
            }

            // Place lantern line on the interior floor level.
            // Copper outer + bismuth center + copper outer.
            var lanternY = originY + wallThickness;
            // Ties go to X, so a 4-3-4 interior runs its line along X; the floor-level Y is the
            // lowest interior layer.
            var isXAxis = intX >= intZ;
            int dominantSpan = isXAxis ? intX : intZ;
            int otherSpan = isXAxis ? intZ : intX;

            var lanternWarning = "";
            // Three cells on the long axis are the minimum for two outer lanterns and one centre;
            // below that no lanterns and no firepit are placed.
            if (dominantSpan < 3)
            {
                lanternWarning = " Interior too narrow for lantern line (need >= 3 on one axis).";
            }
            else
            {
                // Lanterns go along the dominant axis (the long axis), centred
                // in the interior, with the outer lanterns spread as far out
                // as the interior allows on both sides.
                int centerMain = isXAxis ? originX + wallThickness + intX / 2 : originZ + wallThickness + intZ / 2;
                int centerCross = isXAxis ? originZ + wallThickness + intZ / 2 : originX + wallThickness + intX / 2;
                int spanStart = isXAxis ? originX + wallThickness : originZ + wallThickness;
                int roomBefore = centerMain - spanStart;
                int roomAfter = spanStart + dominantSpan - 1 - centerMain;
                // The outer offset is the smaller room on either side, keeping the line symmetric.
                // Span 5 gives room 2 on each side, so lanterns sit on the interior edges; span 4
                // gives rooms 2 and 1, so offset 1.
                int offset = Math.Max(1, Math.Min(roomBefore, roomAfter));
                int outerLow = centerMain - offset;
                int outerHigh = centerMain + offset;

                // If the lantern block is missing, the firepit is skipped too and only a warning
                // is added.
                var lanternBlock = api.World.GetBlock(new AssetLocation("game", "lantern-large-up"));
                if (lanternBlock == null)
                {
                    lanternWarning = " Could not resolve lantern-large-up block.";
                }
                else
                {
                    // The local function captures tmpPos, the accessor and the lantern block, so
                    // each call places one lantern and then configures it.
                    void PlaceLantern(int posX, int posY, int posZ, string material, string lining, string glass)
                    {
                        tmpPos.Set(posX, posY, posZ);
                        bAccessor.SetBlock(lanternBlock.BlockId, tmpPos);
                        // Commit runs between the placement and the block-entity read-back, so the
                        // lookup comes after the write.
                        bAccessor.Commit();
                        var be = bAccessor.GetBlockEntity(tmpPos);
                        if (be is Vintagestory.GameContent.BELantern bel)
                        {
                            // DidPlace receives the metal, lining and glass; if no BELantern is
                            // found at the position, this step is skipped.
                            bel.DidPlace(material, lining, glass);
                            bel.MarkDirty(true);
                        }
                    }

                    // The centre lantern is bismuth, which gives the copper-outer,
                    // non-copper-centre pattern the check command looks for.
                    if (isXAxis)
                    {
                        PlaceLantern(outerLow, lanternY, centerCross, "copper", "plain", "quartz");
                        PlaceLantern(centerMain, lanternY, centerCross, "bismuth", "plain", "quartz");
                        PlaceLantern(outerHigh, lanternY, centerCross, "copper", "plain", "quartz");
                    }
                    else
                    {
                        PlaceLantern(centerCross, lanternY, outerLow, "copper", "plain", "quartz");
                        PlaceLantern(centerCross, lanternY, centerMain, "bismuth", "plain", "quartz");
                        PlaceLantern(centerCross, lanternY, outerHigh, "copper", "plain", "quartz");
                    }

                    // Lit firepit beside the centre lantern, fuelled so it
                    // keeps burning during testing.
                    var firepitBlock = api.World.GetBlock(new AssetLocation("game", "firepit-lit"));
                    // A missing firepit block only adds a warning; the lanterns already placed
                    // stay.
                    if (firepitBlock != null)
                    {
                        // Place firepit just beside the line (one block off
                        // the dominant axis, where the interior allows it).
                        int pitMain = centerMain;
                        int pitCross = centerCross;
                        int crossStart = isXAxis ? originZ + wallThickness : originX + wallThickness;
                        // The pit steps one cell along the cross axis, preferring the positive
                        // side: with a cross span of 3 starting at z0, the centre is z0 + 1 and
                        // the pit goes to z0 + 2.
                        if (pitCross + 1 <= crossStart + otherSpan - 1)
                            pitCross++;
                        else if (pitCross - 1 >= crossStart)
                            pitCross--;

                        if (isXAxis)
                            tmpPos.Set(pitMain, lanternY, pitCross);
                        else
                            tmpPos.Set(pitCross, lanternY, pitMain);
                        bAccessor.SetBlock(firepitBlock.BlockId, tmpPos);
                        bAccessor.Commit();
                        var be = bAccessor.GetBlockEntity(tmpPos);
                        if (be is Vintagestory.GameContent.BlockEntityFirepit bePit)
                        {
                            // Large current and maximum burn times keep the fire lit through a
                            // test session.
                            bePit.fuelBurnTime = 99999f;
                            bePit.maxFuelBurnTime = 99999f;
                            bePit.MarkDirty(true);
                        }
                    }
                    else
                    {
                        lanternWarning += " Could not resolve firepit-lit block.";
                    }
                }
            }

            // The message ends with either the warning text or a confirmation of lanterns and
            // firepit, and it names the pool size for the random modes.
            var finalMsg = $"structure: spawned {containerX}×{containerY}×{containerZ} chamber " +
                $"(interior {intX}×{intY}×{intZ}, wall={wallThickness}) " +
                $"at ({originX}, {originY}, {originZ}). Mode={modeLabel}" +
                (mode == "randomstone" ? $" (pool={stonePool.Count} block types)." :
                 mode == "wrongstone" ? $" (pool={stonePool.Count} + wood sabotage at {failReason})." :
                 ".") +
                (lanternWarning.Length > 0 ? " Warning:" + lanternWarning : " Lantern line (copper/bismuth/copper) + lit firepit placed.");
            CommandLogHelper.DumpToServerLog(api, "madness/structure", finalMsg);
            return TestOutput.Success(finalMsg);
        }
    }
}
