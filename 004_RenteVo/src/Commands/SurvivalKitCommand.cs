/*
 * Gives the calling player a fixed tool kit and reports what happened. Each entry of the static
 * kit list is resolved to a game item, then the code tries to place it in the player's inventory.
 * One report line is built per entry, and the finished report is both written to the server log
 * and returned as the command result. When the caller is not a player, the command stops before
 * any item is looked up.
 */
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// `/ra survivalkit` — gives the calling player a baseline kit of tools.
    ///
    /// Items spawned: 1 steel pickaxe, 1 steel chisel and 4 sturdy backpacks.
    /// Items that cannot be resolved or don't fit into the player's inventory are skipped and
    /// reported back to the caller and into the server log.
    /// </summary>
    public static class SurvivalKitCommand
    {
        private record SurvivalKitEntry(string Path, int Quantity, string Label);

        /// <summary>
        /// Entries are processed in list order. Each path is resolved under the "game" domain, and
        /// the quantity becomes the size of a single stack.
        /// </summary>
        private static readonly List<SurvivalKitEntry> _kit = new()
        {
            new("pickaxe-steel", 1, "steel pickaxe"),
            new("chisel-steel", 1, "steel chisel"),
            new("backpack-sturdy", 4, "sturdy backpack"),
        };

        public static TextCommandResult HandleSurvivalKit(TextCommandCallingArgs args)
        {
            IServerPlayer? callingPlayer = args.Caller.Player as IServerPlayer;
            // The API is obtained before the player check so that the error path can still log.
            // For a non-player caller it comes from the caller's entity, if there is one.
            ICoreServerAPI? sapi = callingPlayer != null
                ? (ICoreServerAPI)callingPlayer.Entity.World.Api
                : args.Caller.Entity?.Api as ICoreServerAPI;

            if (callingPlayer == null)
            {
                string consoleErr = "survivalkit must be invoked by a player.";
                CommandLogHelper.DumpToServerLog(sapi, "survivalkit", consoleErr);
                return TestOutput.Error(consoleErr);
            }

            int givenCount = 0;
            int skippedCount = 0;
            var failed = new List<string>();
            var report = new StringBuilder();
            report.AppendLine("/ra survivalkit ? priming character with testing tools:");

            foreach (var (path, quantity, label) in _kit)
            {
                var code = new AssetLocation("game", path);
                Item? item = sapi.World.GetItem(code);
                if (item == null)
                {
                    failed.Add("game:" + path);
                    report.AppendLine($"  ? {label} ({code}) ? could not resolve");
                    continue;
                }

                var stack = new ItemStack(item, quantity);
                // A false return counts the entry as skipped; the stack is not retried.
                if (callingPlayer.InventoryManager.TryGiveItemstack(stack, true))
                {
                    givenCount++;
                    report.AppendLine($"  ? {quantity}? {label}");
                }
                else
                {
                    skippedCount++;
                    report.AppendLine($"  ! {quantity}? {label} ? no inventory room");
                }
            }

            report.AppendLine();
            // Counts are per entry, not per item. For example, if only the backpack stack fails to
            // fit, the summary reads 2 given, 1 skipped, 0 failed.
            report.AppendLine($"Summary: {givenCount} given, {skippedCount} skipped (no room), {failed.Count} failed to resolve.");

            string final = report.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "survivalkit", final);
            return TestOutput.Success(final);
        }
    }
}
