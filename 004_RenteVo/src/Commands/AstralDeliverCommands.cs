/*
 * Registers `/ra sky deliver` when DevMode is on, and runs the configured answer deliverer
 * directly for the calling player. The handler maps the pool word and an optional magnitude word
 * onto a TriggerMagnitude. It takes the deliverer from `RenteVoModSystem.AnswerDeliverer` and asks
 * the concrete `AstralAnswerDeliverer` for a detailed verdict when it can. It then reports
 * delivered or waiting along with the reason.
 */
using RenteVo.Celestial;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// AT-B1a dev harness: runs <see cref="RenteVoModSystem.AnswerDeliverer"/>
    /// for the caller, as if a banked answer of the given pool were due, and reports
    /// delivered-or-waiting with the reason.
    ///
    /// DevMode-gated like every <c>/ra</c> harness command.
    /// Usage: <c>/ra sky deliver temporal [major]</c>
    /// </summary>
    public static class AstralDeliverCommands
    {
        /// <summary>
        /// The DevMode check happens only at registration, so with it off the subcommand never
        /// exists.
        /// </summary>
        public static void Register(ICoreServerAPI sapi)
        {
            if (!RenteVoModSystem.Config.DevMode)
            {
                sapi.Logger.Notification("[RA Astral] DevMode off -- /ra sky deliver not registered.");
                return;
            }

            var parsers = sapi.ChatCommands.Parsers;
            // Attaches under the shared "ra" root obtained by GetOrCreate, alongside other DevMode
            // subcommands registered the same way.
            sapi.ChatCommands
                .GetOrCreate("ra")
                .RequiresPrivilege(Privilege.gamemode)
                .BeginSubCommand("sky")
                    .BeginSubCommand("deliver")
                        .WithDescription("Run the trigger answer deliverer (AT-B) for YOU, as if a "
                                          + "banked answer of this pool were due: weighted draw, "
                                          + "cascade on 'major', and the parting policy on a blocked "
                                          + "sky. Reports delivered-or-waiting with the reason. "
                                          + "Usage: /ra sky deliver temporal [major]")
                        .WithArgs(parsers.Word("pool"), parsers.OptionalWord("magnitude"))
                        .HandleWith(HandleDeliver)
                    .EndSubCommand()
                .EndSubCommand();

            sapi.Logger.Notification("[RA Astral] /ra sky deliver registered.");
        }

        private static TextCommandResult HandleDeliver(TextCommandCallingArgs args)
        {
            var player = args.Caller.Player as IServerPlayer;
            if (player == null) return TestOutput.Error("Must be run by an in-game player.");

            // The pool word is required by its parser, while the optional magnitude parser may
            // yield null when omitted, which the switch below treats as minor.
            string pool = (string)args.Parsers[0].GetValue();
            string magWord = (string)args.Parsers[1].GetValue();
            TriggerMagnitude magnitude;
            // Matching is case-sensitive: "major" selects Major, but "Major" falls to the error
            // branch, while null, "" and "minor" all select Minor.
            switch (magWord)
            {
                case null:
                case "":
                case "minor":
                    magnitude = TriggerMagnitude.Minor;
                    break;
                case "major":
                    magnitude = TriggerMagnitude.Major;
                    break;
                default:
                    return TestOutput.Error($"Unknown magnitude '{magWord}'. Usage: /ra sky deliver <pool> [major|minor]");
            }

            IAstralAnswerDeliverer deliverer = RenteVoModSystem.AnswerDeliverer;
            // Reports the missing deliverer instead of calling through a null reference.
            if (deliverer == null)
                return TestOutput.Error("AnswerDeliverer seam is null (deliverer not constructed in "
                                          + "StartServerSide?). AT-A's scheduler would be using its "
                                          + "plain fallback delivery right now.");

            // Prefer the detailed verdict when the seam is the real AstralAnswerDeliverer;
            // otherwise fall back to the bool alone.
            bool delivered;
            string reason;
            // Only the concrete AstralAnswerDeliverer exposes a reason; any other implementation
            // gets a fixed placeholder reason alongside its bool.
            if (deliverer is AstralAnswerDeliverer detailed)
            {
                delivered = detailed.DeliverDetailed(player, pool, magnitude, out reason);
            }
            else
            {
                delivered = deliverer.Deliver(player, pool, magnitude);
                reason = "no detailed verdict (foreign IAstralAnswerDeliverer implementation)";
            }

            // The deliverer is called exactly once per command; the bracketed text only describes
            // how the scheduler would treat that same result.
            return TestOutput.Success(
                $"Deliver('{pool}', {magnitude}) -> {(delivered ? "DELIVERED (scheduler would consume the bank)" : "WAITING (scheduler would retry next tick)")}\n" +
                $"  {reason}");
        }
    }
}
