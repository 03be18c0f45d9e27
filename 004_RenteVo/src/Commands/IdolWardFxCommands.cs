using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// Holds the handler for the ward FX test subcommand that Register wires up.
    /// </summary>
    public static class IdolWardFxCommands
    {
        /// <summary>
        /// <c>/ra idol wardfx test</c> -- fires one synthetic Enter + one synthetic Exit event
        /// for the calling player through <see cref="WardFxSystem"/>, so the FX assets can be
        /// iterated on without crossing a real ward plane.
        /// </summary>
        public static TextCommandResult HandleWardFxTest(TextCommandCallingArgs args)
        {
            // The server API is taken from the caller's entity, so a caller with no entity, such
            // as the console, fails here with an error before the player check is reached.
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null) return TextCommandResult.Error("Server API unavailable.");

            // FireTestPair needs a server player to target, so non-player callers are rejected
            // instead of being passed through.
            if (args.Caller.Player is not IServerPlayer sp)
                return TextCommandResult.Error("This test command must be run by a player (not from console / rcon).");

            // The lookup is guarded because the returned system may be absent, and calling
            // FireTestPair on null would throw inside the command.
            var fxSys = sapi.ModLoader.GetModSystem<WardFxSystem>(true);
            if (fxSys == null) return TextCommandResult.Error("WardFxSystem ModSystem is not loaded.");

            fxSys.FireTestPair(sp);

            // The expected effects and the 30-minute cooldown figure are only text for the tester.
            // This handler does not check them, so the message needs updating whenever the FX or
            // cooldown in WardFxSystem changes.
            string result = "Ward FX test pair fired. Expect: particle burst + " +
                            "deepbell (enter) + chat line + latch (exit). Re-run within " +
                            "30 in-game minutes to verify the chat-message cooldown.";
            // The same text goes to the server log and back to the caller, so runs can be compared
            // afterwards from the log.
            CommandLogHelper.DumpToServerLog(sapi, "idol/wardfx", result);
            return TextCommandResult.Success(result);
        }
    }
}
