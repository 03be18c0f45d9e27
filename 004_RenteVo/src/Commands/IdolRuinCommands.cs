using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Idol;
using Vintagestory.API.Config;

namespace RenteVo.Commands
{
    /// <summary>
    /// Helpers for forcing an idol BE into / out of the ruined
    /// state without grinding pop-off + advance to get there. Both
    /// commands target the BE block the player is looking at and flip
    /// BEBehaviorIdolTier.IsRuined, then rewrite the block's name to
    /// match. Smoke tests can use them to pin the ruined-state
    /// invariants in isolation.
    ///
    /// Permission gate: cheats; subcommands idol/ruin and idol/unruin.
    /// Targeting: BE-direct selection — these run AGAINST a placed idol
    /// block in the world, not an item in inventory.
    /// </summary>
    public static class IdolRuinCommands
    {
        /// <summary>
        /// `/ra idol ruin` →
        /// target the BE block at the player's gaze selection, locate
        /// its BEBehaviorIdolTier, set IsRuined = true. Refuses when
        /// the looked-at block isn't a tracked RA idol; succeeds-as-
        /// no-op when the block is already ruined.
        /// </summary>
        public static TextCommandResult HandleRuin(TextCommandCallingArgs args)
        {
            // Every rejection happens before IsRuined or the name is touched, so a refused command
            // leaves the block as it was.
            var api = args.Caller.Entity?.Api as ICoreServerAPI;
            if (api == null) return TextCommandResult.Error("Server API unavailable.", "");
            var player = args.Caller.Player as IServerPlayer;
            if (player == null) return TextCommandResult.Error("Must be run by a player.", "");
            var selection = player.CurrentBlockSelection;
            if (selection?.Position == null) return TextCommandResult.Error("Look at a chiseled block first.", "");
            var beMicro = api.World.BlockAccessor.GetBlockEntity(selection.Position) as Vintagestory.GameContent.BlockEntityMicroBlock;
            if (beMicro == null) return TextCommandResult.Error("Target is not a chiseled microblock.", "");
            var behavior = beMicro.GetBehavior<BEBehaviorIdolTier>();
            if (behavior == null) return TextCommandResult.Error("Target block has no BEBehaviorIdolTier. Place it via /ra idol prep or hold an idol item and right-click first.", "");
            // Having the behavior is not enough; only a block whose behavior carries a template id
            // counts as a ritual idol.
            if (!behavior.IsRitualIdol) return TextCommandResult.Error("Target block's BEBehaviorIdolTier has no template id. It's a vanilla chiseled block with our behavior attached, not an RA idol.", "");
            // Returning early keeps the current name instead of rewriting it, and writes nothing
            // to the logs.
            if (behavior.IsRuined)
            {
                return TextCommandResult.Success($"Target at {selection.Position} is already ruined. No-op.");
            }
            var tpl = RenteVoModSystem.IdolTemplates?.Get(behavior.TemplateId);
            // Falls back to the raw template id when the template is no longer registered or has
            // no translation.
            string display = tpl == null ? behavior.TemplateId : (Lang.GetIfExists(tpl.DisplayNameLangKey) ?? tpl.TemplateId);
            // The flag is set before the rename and MarkDirty, so the synced state carries both
            // the flag and the new name together.
            behavior.IsRuined = true;
            // BE name flip: "Ruined " + the template's display name.
            beMicro.BlockName = "Ruined " + display;
            beMicro.MarkDirty(true);
            api.Logger.Notification($"[RenteVo] /ra idol ruin forced ruin at {selection.Position} on template {behavior.TemplateId}.");
            var sb = $"Ruined idol at {selection.Position} " +
                     $"(template: {behavior.TemplateId}, " +
                     $"lastPopOff: '{(string.IsNullOrEmpty(behavior.LastPopOffTier) ? "(unset)" : behavior.LastPopOffTier)}'). " +
                     "Pop-off / advance / re-ruin checks will now short-circuit; breaking it drops nothing.";
            CommandLogHelper.DumpToServerLog(api, "idol/ruin", sb);
            return TestOutput.Success(sb);
        }

        /// <summary>
        /// `/ra idol unruin` →
        /// target the BE block at the player's gaze selection, set
        /// IsRuined = false. Refuses when the looked-at block isn't a
        /// tracked RA idol; succeeds-as-no-op when already un-ruined.
        /// Use as a quick smoke-test reset between tests so each
        /// covers the un-ruined-state code path without needing a
        /// fresh idol placement.
        /// </summary>
        public static TextCommandResult HandleUnruin(TextCommandCallingArgs args)
        {
            // Same targeting and rejection rules as ruin, except a missing behavior and a missing
            // template id produce one shared message.
            var api = args.Caller.Entity?.Api as ICoreServerAPI;
            if (api == null) return TextCommandResult.Error("Server API unavailable.", "");
            var player = args.Caller.Player as IServerPlayer;
            if (player == null) return TextCommandResult.Error("Must be run by a player.", "");
            var selection = player.CurrentBlockSelection;
            if (selection?.Position == null) return TextCommandResult.Error("Look at a chiseled block first.", "");
            var beMicro = api.World.BlockAccessor.GetBlockEntity(selection.Position) as Vintagestory.GameContent.BlockEntityMicroBlock;
            if (beMicro == null) return TextCommandResult.Error("Target is not a chiseled microblock.", "");
            var behavior = beMicro.GetBehavior<BEBehaviorIdolTier>();
            if (behavior == null || !behavior.IsRitualIdol) return TextCommandResult.Error("Target is not a tracked RA idol block.", "");
            if (!behavior.IsRuined)
            {
                return TextCommandResult.Success("Target is already un-ruined. No-op.");
            }
            var tpl = RenteVoModSystem.IdolTemplates?.Get(behavior.TemplateId);
            string display = tpl == null ? behavior.TemplateId : (Lang.GetIfExists(tpl.DisplayNameLangKey) ?? tpl.TemplateId);
            // Prepend the tier qualifier when one is set.
            string qual = string.IsNullOrEmpty(behavior.LastPopOffTier) ? "" : IdolItem.FormatQualityTierPlain(behavior.LastPopOffTier) + " ";
            behavior.IsRuined = false;
            // Trim guards against stray edges when the qualifier is empty or the formatted tier
            // carries spaces.
            beMicro.BlockName = (qual + display).Trim();
            // Without marking the block dirty, clients would keep the "Ruined" name until some
            // other update arrived.
            beMicro.MarkDirty(true);
            var sb = $"Un-ruined idol at {selection.Position}. " +
                     $"BlockName restored to '{beMicro.BlockName}'. " +
                     "Pop-off / advance / re-ruin checks are live again.";
            CommandLogHelper.DumpToServerLog(api, "idol/unruin", sb);
            return TestOutput.Success(sb);
        }
    }
}
