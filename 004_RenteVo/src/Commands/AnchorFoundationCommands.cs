/*
 * Registers three `/ra anchor` console subcommands (spawn, code, list), and only when
 * `RenteVoModSystem.Config.DevMode` is on. Each handler reads shared static state on
 * `RenteVoModSystem` and `AnchorSubsystem`. `spawn` builds an idol stack from the Waygate
 * template, binds a fresh signature through `AnchorSubsystem.TryBindCore` and stamps it onto the
 * stack. `code` compares the anchor behavior on the looked-at block with the registry record at
 * the same coordinates. `list` dumps the registry grouped by owner, with each owner's network
 * geometry, up to a fixed number of record lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenteVo.Anchor;
using RenteVo.Idol;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// Dev-harness console commands (<c>/ra anchor ...</c>), only registered
    /// when <c>DevMode</c> is on.
    /// </summary>
    public static class AnchorFoundationCommands
    {
        /// <summary>
        /// Template id that HandleSpawn resolves through RenteVoModSystem.IdolTemplates; if it is
        /// missing, spawning fails with an error.
        /// </summary>
        public const string WaygateTemplateId = "astral-anchor-waygate";

        /// <summary>
        /// Counts only per-record lines in HandleList; owner header lines and the summary line are
        /// extra, so the output can run longer than this.
        /// </summary>
        private const int MaxRecordLines = 30;

        public static void Register(ICoreServerAPI sapi)
        {
            // The gate is read only when Register runs, so none of the subcommands exist when it
            // is off.
            if (!RenteVoModSystem.Config.DevMode)
            {
                sapi.Logger.Notification("[anchor] DevMode off -- /ra anchor commands not registered.");
                return;
            }

            var parsers = sapi.ChatCommands.Parsers;
            // GetOrCreate reuses an existing "ra" root, so these subcommands share it with other
            // registrars such as the sky deliver command, and the gamemode privilege applies to
            // that root.
            sapi.ChatCommands
                .GetOrCreate("ra")
                .RequiresPrivilege(Privilege.gamemode)
                .BeginSubCommand("anchor")
                    .WithDescription("Astral Anchor foundation dev tools")
                    .BeginSubCommand("spawn")
                        .WithDescription("Spawn a signature-bound Waygate anchor item")
                        .WithArgs(parsers.OptionalWord("tier"))
                        .HandleWith(HandleSpawn)
                    .EndSubCommand()
                    .BeginSubCommand("code")
                        .WithDescription("Read the looked-at anchor's signature (BE + registry)")
                        .HandleWith(HandleCode)
                    .EndSubCommand()
                    .BeginSubCommand("list")
                        .WithDescription("Dump the anchor registry (records, k, k_peak, geometry)")
                        .HandleWith(HandleList)
                    .EndSubCommand()
                .EndSubCommand();
        }

        private static TextCommandResult HandleSpawn(TextCommandCallingArgs args)
        {
            var api = args.Caller.Entity?.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (api == null || player == null) return TestOutput.Error("Server player required.");

            // With no argument the tier defaults to "master"; lowercasing lets "Skilled" match,
            // and only names found in IdolTiers.IDOL_ORDER are accepted.
            string tier = ((args[0] as string) ?? "master").ToLowerInvariant();
            if (Array.IndexOf(IdolTiers.IDOL_ORDER, tier) < 0)
                return TestOutput.Error($"Unknown tier '{tier}'. Use: novice, practiced, skilled, master.");

            var template = RenteVoModSystem.IdolTemplates?.Get(WaygateTemplateId);
            if (template == null)
                return TestOutput.Error($"Template '{WaygateTemplateId}' not registered -- is the placeholder template asset deployed?");

            // Each required material code is turned into a block id in template order; the first
            // code that does not resolve aborts the command before any stack is created.
            var mats = new List<int>();
            foreach (var code in template.RequiredMaterials)
            {
                Block block = api.World.GetBlock(new AssetLocation(code));
                if (block == null) return TestOutput.Error($"Cannot resolve material: {code}");
                mats.Add(block.BlockId);
            }

            ItemStack stack = IdolItem.CreateIdolStack(api, template, tier, mats.ToArray(), 1, null);
            if (stack == null)
                return TestOutput.Error("Failed to create idol stack. Is the idol item type registered?");

            // Binding uses the latitude at the player's Z position and the player's UID; on
            // failure the phrase out value carries the reason shown to the caller.
            bool bound = AnchorSubsystem.TryBindCore(
                api.World.Calendar.OnGetLatitude(player.Entity.Pos.Z),
                player.PlayerUID, out string signature, out string phrase);
            if (!bound)
                return TestOutput.Error($"Signature binding failed: {phrase}");

            // The signature and owner are written into the stack attributes only after binding
            // succeeds, so a failed bind never hands out an item.
            stack.Attributes.SetString("anchorSignature", signature);
            stack.Attributes.SetString("anchorOwnerUid", player.PlayerUID);
            // When the inventory cannot take the stack, it is dropped half a block above the
            // player's position instead of being lost.
            if (!player.InventoryManager.TryGiveItemstack(stack))
                api.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ.Add(0, 0.5, 0));

            // A null ledger reports as 0 signatures rather than failing.
            int ledgerCount = AnchorSubsystem.Ledger?.Count ?? 0;
            return TestOutput.Success(
                $"Spawned {tier} Waygate anchor bound to {AnchorSignatureFormat.ToPhrase(signature)}  [{signature}]  " +
                $"(ledger now {ledgerCount} signature(s)).");
        }

        /// <summary>
        /// Reads the anchor from two independent sources, the block entity behavior and the
        /// registry, and reports whichever exist plus any mismatch between them.
        /// </summary>
        private static TextCommandResult HandleCode(TextCommandCallingArgs args)
        {
            var api = args.Caller.Entity?.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (api == null || player == null) return TestOutput.Error("Server player required.");

            BlockSelection sel = player.CurrentBlockSelection;
            if (sel?.Position == null) return TestOutput.Error("Look at a block first.");
            BlockPos pos = sel.Position;

            BEBehaviorAnchor be = api.World.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorAnchor>();

            var registry = AnchorSubsystem.Registry;
            AnchorRecord rec = null;
            if (registry != null && registry.TryGetAt(pos.X, pos.Y, pos.Z, out var found)) rec = found;

            // A behavior whose IsAnchor is false counts as no anchor, so the error appears only
            // when neither source has one.
            if ((be == null || !be.IsAnchor) && rec == null)
                return TestOutput.Error("No anchor at the looked-at block.");

            var sb = new StringBuilder();
            sb.AppendLine($"Anchor at {pos.X},{pos.Y},{pos.Z}:");
            if (be != null && be.IsAnchor)
            {
                sb.AppendLine(
                    $"  block: {AnchorSignatureFormat.ToPhrase(be.Signature)} " +
                    $"[{be.Signature}] tier={be.Tier} owner={be.OwnerUid} " +
                    $"hotspot={be.HotspotKey} dialed={be.RingDialedSignature}");
            }
            else
            {
                sb.AppendLine("  block: (no anchor behavior data)");
            }
            if (rec != null)
            {
                sb.AppendLine(
                    $"  registry: [{rec.Signature}] tier={rec.Tier} " +
                    $"owner={rec.OwnerUid} hotspot={rec.HotspotKey} " +
                    $"created day {rec.CreatedDay:0.0}");
                // The mismatch check runs only when both sources are present, using ordinal string
                // comparison of the signatures.
                if (be != null && be.IsAnchor && be.Signature != rec.Signature)
                    sb.AppendLine("  DIVERGENCE: block and registry disagree (registry wins on next load).");
            }
            else
            {
                sb.AppendLine("  registry: (no live record -- divergence if the block claims a signature).");
            }

            return TestOutput.Success(sb.ToString().TrimEnd());
        }

        private static TextCommandResult HandleList(TextCommandCallingArgs args)
        {
            var registry = AnchorSubsystem.Registry;
            if (registry == null) return TestOutput.Error("Anchor registry not initialized.");

            // Sorting by owner and then signature makes the GroupBy below, which keeps first-seen
            // order, yield each owner once in sorted order with records already ordered by
            // signature.
            var records = registry.AllRecords()
                .OrderBy(r => r.OwnerUid, StringComparer.Ordinal)
                .ThenBy(r => r.Signature, StringComparer.Ordinal)
                .ToList();
            if (records.Count == 0) return TestOutput.Success("Anchor registry is empty.");

            var sb = new StringBuilder();
            // The first count includes destroyed records; "live" counts only those with Destroyed
            // false.
            sb.AppendLine($"{records.Count} record(s), {records.Count(r => !r.Destroyed)} live " +
                          $"(ledger: {AnchorSubsystem.Ledger?.Count ?? 0} signature(s) ever):");

            int printed = 0;
            foreach (var group in records.GroupBy(r => r.OwnerUid))
            {
                // An empty or null owner is shown as "(unowned)", but the raw key is still what
                // gets passed to the registry queries.
                string owner = string.IsNullOrEmpty(group.Key) ? "(unowned)" : group.Key;
                var geo = registry.GetNetworkGeometry(group.Key);
                string geoStr = geo == null
                    ? "no live network"
                    : $"k={registry.CountPlaced(group.Key)} " +
                      $"k_peak={registry.PeakSinceClean(group.Key)} " +
                      $"circle=({geo.CenterX:0},{geo.CenterZ:0}) r={geo.Radius:0} " +
                      $"minTier={geo.MinTier}";
                sb.AppendLine($"- {owner}: {geoStr}");
                foreach (var r in group)
                {
                    // The counter increments before the check, so records 1 to 30 print, and the
                    // 31st adds the truncation line and returns immediately, skipping all
                    // remaining groups.
                    if (++printed > MaxRecordLines)
                    {
                        sb.AppendLine($"  ... truncated at {MaxRecordLines} record lines.");
                        return TestOutput.Success(sb.ToString().TrimEnd());
                    }
                    sb.AppendLine(
                        $"    [{r.Signature}] {(r.Destroyed ? "DEAD " : "live ")}" +
                        $"@({r.X},{r.Y},{r.Z}) tier={r.Tier} " +
                        $"hotspot={r.HotspotKey}");
                }
            }
            return TestOutput.Success(sb.ToString().TrimEnd());
        }
    }
}
