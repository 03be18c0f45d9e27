/*
 * Precondition helpers for command handlers in the Try pattern: each returns true with its out
 * values set, or false with a ready error result for the handler to return.
 */
using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    public static class CommandGuards
    {
        public static bool TryGetServerPlayer(
            TextCommandCallingArgs args,
            out IServerPlayer player,
            out TextCommandResult errorResult)
        {
            // The null-conditional chain makes a null args or caller fail the same way as a
            // non-player caller.
            if (args?.Caller?.Player is IServerPlayer sp)
            {
                player = sp;
                errorResult = null;
                return true;
            }

            player = null;
            errorResult = TextCommandResult.Error(
                "This command must be run from a player client -- the server console cannot invoke it.", "");
            return false;
        }

        public static bool TryGetTemplates(out IdolTemplateRegistry registry, out TextCommandResult errorResult)
        {
            var reg = RenteVoModSystem.IdolTemplates;
            // A registry that exists but holds no templates is treated the same as a missing one.
            if (reg != null && reg.Count > 0)
            {
                registry = reg;
                errorResult = null;
                return true;
            }

            registry = null;
            errorResult = TextCommandResult.Error("No idol templates registered.", "");
            return false;
        }


        /// <summary>
        /// Checks the player first, then the templates. If the template check fails, the player out
        /// value is reset to null, so on false only errorResult is set.
        /// </summary>
        public static bool TryGetPlayerAndTemplates(
            TextCommandCallingArgs args,
            out IServerPlayer player,
            out IdolTemplateRegistry registry,
            out TextCommandResult errorResult)
        {
            if (!TryGetServerPlayer(args, out player, out errorResult))
            {
                registry = null;
                return false;
            }
            if (!TryGetTemplates(out registry, out errorResult))
            {
                player = null;
                return false;
            }
            return true;
        }
    }
}
