/*
 * Handles the /ra give test command, which hands the calling player either one placeholder totem
 * block or a stack of powdered phosphorite from the rentevo domain. HandleGive finds the server
 * API, checks that the caller is a player and dispatches on the first argument. Each give helper
 * resolves its asset and tries to give the stack. It then both logs and returns the resulting
 * message through CommandLogHelper and TestOutput.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands;

public static class GiveTotemCommand
{
    // Registered block / item codes for the testing items.
    private const string TotemBlockCode = "totemplaceholder";
    private const string PhosphoriteItemCode = "powderedphosphorite";
    private const string Domain = "rentevo";

    public static TextCommandResult HandleGive(TextCommandCallingArgs args)
    {
        var player = args.Caller.Player as IServerPlayer;
        // The server API comes from the player's world, or from the caller's entity when there is
        // no player, so the error for a non-player caller can still be logged.
        var sapi = (player?.Entity.World.Api as ICoreServerAPI)
                   ?? (args.Caller.Entity?.Api as ICoreServerAPI);

        if (player == null)
        {
            var msg = "give must be invoked by a player.";
            CommandLogHelper.DumpToServerLog(sapi, "give", msg);
            return TestOutput.Error(msg);
        }

        var sub = (string)args[0];
        if (string.IsNullOrEmpty(sub))
            return PrintUsage(sapi);

        // Subcommand matching ignores case; anything other than totem or phosphorite prints usage.
        return sub.ToLowerInvariant() switch
        {
            "totem"       => GiveTotem(player, sapi),
            "phosphorite" => GivePhosphorite(player, sapi, args),
            _             => PrintUsage(sapi),
        };
    }

    private static TextCommandResult GiveTotem(IServerPlayer player, ICoreServerAPI? sapi)
    {
        var loc = new AssetLocation(Domain, TotemBlockCode);
        // A null server API leaves block null, so this case ends in the same missing-asset error.
        var block = sapi?.World.GetBlock(loc);
        if (block == null)
        {
            var missing = "Could not resolve block rentevo:totemplaceholder. Is the asset JSON loaded?";
            CommandLogHelper.DumpToServerLog(sapi, "give/totem", missing);
            return TestOutput.Error(missing);
        }
        var stack = new ItemStack(block, 1);
        // A false return from the give is reported as no inventory room and returned as an error.
        if (player.InventoryManager.TryGiveItemstack(stack, dropOnFloor: true))
        {
            var ok = "✓ Gave 1× Placeholder Totem.";
            CommandLogHelper.DumpToServerLog(sapi, "give/totem", ok);
            return TestOutput.Success(ok);
        }
        var inv = "! No inventory room for totem.";
        CommandLogHelper.DumpToServerLog(sapi, "give/totem", inv);
        return TestOutput.Error(inv);
    }

    private static TextCommandResult GivePhosphorite(IServerPlayer player, ICoreServerAPI? sapi, TextCommandCallingArgs args)
    {
        // The default is 32, and a positive parsed count is capped at 128. So "64" gives 64 and
        // "500" gives 128, while "0", "-3" or "abc" keep 32.
        int count = 32;
        var extra = (string)args[1];
        if (!string.IsNullOrEmpty(extra) && int.TryParse(extra, out var parsed) && parsed > 0)
            count = Math.Min(parsed, 128);

        var loc = new AssetLocation(Domain, PhosphoriteItemCode);
        var item = sapi?.World.GetItem(loc);
        if (item == null)
        {
            var missing = "Could not resolve item rentevo:powderedphosphorite. Is the asset JSON loaded?";
            CommandLogHelper.DumpToServerLog(sapi, "give/phosphorite", missing);
            return TestOutput.Error(missing);
        }
        // The whole count goes into a single stack.
        var stack = new ItemStack(item, count);
        if (player.InventoryManager.TryGiveItemstack(stack, dropOnFloor: true))
        {
            var ok = $"✓ Gave {count}× Powdered Phosphorite.";
            CommandLogHelper.DumpToServerLog(sapi, "give/phosphorite", ok);
            return TestOutput.Success(ok);
        }
        var inv = $"! No inventory room for {count}× phosphorite.";
        CommandLogHelper.DumpToServerLog(sapi, "give/phosphorite", inv);
        return TestOutput.Error(inv);
    }

    private static TextCommandResult PrintUsage(ICoreServerAPI? sapi)
    {
        var sb = new StringBuilder();
        sb.AppendLine("/ra give — hand yourself testing items:");
        sb.AppendLine();
        sb.AppendLine("  totem          1× placeholder totem block");
        sb.AppendLine("  phosphorite    32× powdered phosphorite (or /ra give phosphorite <count>)");
        sb.AppendLine();
        sb.AppendLine("Examples:");
        sb.AppendLine("  /ra give totem");
        sb.AppendLine("  /ra give phosphorite");
        sb.AppendLine("  /ra give phosphorite 64");
        var text = sb.ToString();
        // Usage is logged and returned as success, so an empty or unknown subcommand does not
        // count as an error.
        CommandLogHelper.DumpToServerLog(sapi, "give", text);
        return TestOutput.Success(text);
    }
}
