using System;
using System.Collections.Generic;
using System.Linq;
using RenteVo.Config;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Commands;

/// <summary>
/// Runtime-tuning and discovery commands. Every result is also
/// passed to <c>CommandLogHelper.DumpToServerLog</c>.
///
/// Subcommands:
///   /ra config                 — full config value dump
///   /ra timescale [n]          — print SpeedOfTime or set the 'ra' time speed modifier
///   /ra notify &lt;text&gt;      — send in-game chat to calling player
///   /ra verbose [on|off]       — toggle verbose logging
///   /ra plaintext [on|off]     — toggle colour-code stripping on command output
///   /ra listrituals            — enumerate RitualRegistry
///   /ra discover &lt;id&gt;       — (stub) mark a ritual as discovered
///   /ra resetscrolls           — clear the caller's scroll history and clue cooldown
///   /ra simulate &lt;id&gt;       — (stub) dry-run a ritual completion
///   /ra openui [id]            — (stub) ask a client to render an overlay
/// </summary>
public static class RitualConfigDebugCommands
{
    public static TextCommandResult HandleConfig(TextCommandCallingArgs args)
    {
        // Console callers have no entity, so api is null here; every handler passes a
        // possibly-null api to DumpToServerLog.
        var api = args.Caller.Entity?.Api as ICoreServerAPI;
        var snapshot = ConfigCommands.DumpAllFields();
        CommandLogHelper.DumpToServerLog(api, "config", snapshot.StatusMessage);
        return snapshot;
    }

    public static TextCommandResult HandleTimescale(TextCommandCallingArgs args)
    {
        // Hard cast via Player.Entity, unlike the null-tolerant lookup in the other handlers, so
        // this handler assumes a player caller.
        var api = (ICoreServerAPI)args.Caller.Player.Entity.World.Api;
        // A null value means the optional argument was omitted, and that selects print mode rather
        // than set mode.
        float? requested = (float?)args[0];

        if (requested == null)
        {
            // Print current state.
            float current = api.World.Calendar.SpeedOfTime;
            // SpeedOfTime is the base rate, so a value set through the 'ra' modifier below does
            // not show up in this printout.
            string msg = $"Current SpeedOfTime = {current} (base, before modifiers)";
            CommandLogHelper.DumpToServerLog(api, "timescale", msg);
            return TestOutput.Success(msg);
        }

        // Set via the modifier registry so we don't clobber other
        // systems' values.
        api.World.Calendar.SetTimeSpeedModifier("ra", requested.Value);
        string reply = $"Time speed modifier 'ra' set to {requested.Value}.";
        CommandLogHelper.DumpToServerLog(api, "timescale", reply);
        return TestOutput.Success(reply);
    }

    public static TextCommandResult HandleNotify(TextCommandCallingArgs args)
    {
        var api = args.Caller.Entity?.Api as ICoreServerAPI;
        string text = (string)args[0];

        // Only a server-side player has a chat channel; console callers fall through to the error
        // below.
        if (args.Caller.Player is IServerPlayer sp)
        {
            sp.SendMessage(
                GlobalConstants.GeneralChatGroup,
                "[RenteVo] " + text,
                EnumChatType.Notification);

            string ok = "Notification sent.";
            CommandLogHelper.DumpToServerLog(api, "notify", ok);
            return TestOutput.Success(ok);
        }

        string err = "notify must be invoked by a player.";
        CommandLogHelper.DumpToServerLog(api, "notify", err);
        return TestOutput.Error(err);
    }

    public static TextCommandResult HandleVerbose(TextCommandCallingArgs args)
    {
        var api = args.Caller.Entity?.Api as ICoreServerAPI;
        string arg = (string)args[0];
        var cfg = RenteVoModSystem.Config;

        // With no argument, the current value is reported and the flag is left unchanged.
        if (string.IsNullOrWhiteSpace(arg))
        {
            string cur = $"VerboseLogging = {cfg.VerboseLogging}";
            CommandLogHelper.DumpToServerLog(api, "verbose", cur);
            return TestOutput.Success(cur);
        }

        // Anything other than on, true or 1 (case-insensitive for the words) switches it off, so a
        // typo such as "onn" disables logging.
        bool turnOn = arg.Equals("on",   StringComparison.OrdinalIgnoreCase)
                   || arg.Equals("true", StringComparison.OrdinalIgnoreCase)
                   || arg == "1";
        cfg.VerboseLogging = turnOn;

        string msg = $"VerboseLogging set to {turnOn}.";
        CommandLogHelper.DumpToServerLog(api, "verbose", msg);
        return TestOutput.Success(msg);
    }

    /// <summary>
    /// Runtime switch for the colour-code stripping applied to
    /// every <c>/ra</c> output.
    /// </summary>
    public static TextCommandResult HandlePlaintext(TextCommandCallingArgs args)
    {
        var api = args.Caller.Entity?.Api as ICoreServerAPI;
        string arg = (string)args[0];

        // Returns through TextCommandResult directly rather than TestOutput, so this message is
        // built the same way in either mode.
        if (string.IsNullOrWhiteSpace(arg))
        {
            string cur = $"PlainTextMode = {TestOutput.PlainTextMode}";
            CommandLogHelper.DumpToServerLog(api, "plaintext", cur);
            return TextCommandResult.Success(cur);
        }

        // Same parsing as HandleVerbose: any unrecognised word turns plain-text mode off.
        bool turnOn = arg.Equals("on",   StringComparison.OrdinalIgnoreCase)
                   || arg.Equals("true", StringComparison.OrdinalIgnoreCase)
                   || arg == "1";
        TestOutput.PlainTextMode = turnOn;

        string msg = $"PlainTextMode set to {turnOn}. " +
                     $"All /ra output will " + (turnOn
                         ? "strip colour codes."
                         : "include colour codes.");
        CommandLogHelper.DumpToServerLog(api, "plaintext", msg);
        return TextCommandResult.Success(msg);
    }

    public static TextCommandResult HandleListRituals(TextCommandCallingArgs args)
    {
        var api = args.Caller.Entity?.Api as ICoreServerAPI;
        IReadOnlyDictionary<string, string> all =
            RenteVoModSystem.Rituals.All;

        if (all.Count == 0)
        {
            string empty = "RitualRegistry is empty.";
            CommandLogHelper.DumpToServerLog(api, "listrituals", empty);
            return TestOutput.Success(empty);
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"RitualRegistry ({all.Count} entries):");
        // Sorting by id keeps the listing stable across runs, whatever order the registry holds
        // its entries in.
        foreach (var (id, name) in all.OrderBy(kv => kv.Key))
            sb.AppendLine($"  {id,-48} {name}");

        string msg = sb.ToString();
        CommandLogHelper.DumpToServerLog(api, "listrituals", msg);
        return TestOutput.Success(msg);
    }

    public static TextCommandResult HandleDiscover(TextCommandCallingArgs args)
    {
        // Hard cast through Player.Entity, so this handler assumes an in-game player caller.
        var api = (ICoreServerAPI)args.Caller.Player.Entity.World.Api;
        string id = (string)args[0];

        // An unknown id is rejected before logging, so the debug log only ever records ids that
        // are registered.
        if (!RenteVoModSystem.Rituals.Contains(id))
        {
            string unknown = $"Unknown ritual '{id}'. Try /ra listrituals.";
            CommandLogHelper.DumpToServerLog(api, "discover", unknown);
            return TestOutput.Error(unknown);
        }

        // Stub: only logs the intent via the debug logger.
        ModLog.RitualEvent(api.Logger, "discover",
            $"player={args.Caller.Player?.PlayerName} ritual={id}");

        string msg = $"(stub) marked '{id}' as discovered.";
        CommandLogHelper.DumpToServerLog(api, "discover", msg);
        return TestOutput.Success(msg);
    }

    /// <summary>
    /// Wipe the caller's persisted scroll-acquisition history so
    /// the uniqueness gate treats every ritual site as fresh again,
    /// and reset the caller's acquisition cooldown so back-to-back
    /// tests aren't blocked. Nobody else's state is touched.
    /// </summary>
    public static TextCommandResult HandleResetScrolls(TextCommandCallingArgs args)
    {
        var api = args.Caller.Entity?.Api as ICoreServerAPI;
        string? uid = args.Caller.Player?.PlayerUID;
        // A null or empty UID means there is no player caller, such as the console, and there is
        // no per-player state to reset.
        if (string.IsNullOrEmpty(uid))
        {
            string err = "resetscrolls must be invoked by a player.";
            CommandLogHelper.DumpToServerLog(api, "resetscrolls", err);
            return TestOutput.Error(err);
        }

        // The count is read before the reset, because after ResetPlayer it would report zero.
        int cleared = RenteVoModSystem.ScrollUniqueness.SeenCount(uid);
        RenteVoModSystem.ScrollUniqueness.ResetPlayer(uid);
        // Also reset the acquisition cooldown, so a subsequent
        // ritual completion isn't blocked by the clue-cadence
        // gate left over from the prior test.
        RenteVoModSystem.ClueCooldown.ResetPlayer(uid);

        string msg =
            $"Reset scroll history + acquisition cooldowns for " +
            $"{args.Caller.Player.PlayerName} ({cleared} entries cleared).";
        CommandLogHelper.DumpToServerLog(api, "resetscrolls", msg);
        return TestOutput.Success(msg);
    }

    public static TextCommandResult HandleSimulate(TextCommandCallingArgs args)
    {
        // Hard cast through Player.Entity, so this handler assumes an in-game player caller.
        var api = (ICoreServerAPI)args.Caller.Player.Entity.World.Api;
        string id = (string)args[0];

        if (!RenteVoModSystem.Rituals.Contains(id))
        {
            string unknown = $"Unknown ritual '{id}'. Try /ra listrituals.";
            CommandLogHelper.DumpToServerLog(api, "simulate", unknown);
            return TestOutput.Error(unknown);
        }

        // The null-conditionals leave pos null without an entity, and the message then prints an
        // empty position.
        EntityPos? pos = args.Caller.Player?.Entity?.Pos;
        ModLog.RitualEvent(api.Logger, "simulate",
            $"player={args.Caller.Player?.PlayerName} ritual={id} pos={pos}");

        string msg = $"(stub) simulated ritual '{id}' at {pos?.AsBlockPos}.";
        CommandLogHelper.DumpToServerLog(api, "simulate", msg);
        return TestOutput.Success(msg);
    }

    public static TextCommandResult HandleOpenUi(TextCommandCallingArgs args)
    {
        var api = args.Caller.Entity?.Api as ICoreServerAPI;
        // When the id argument is omitted it defaults to "rituals-catalogue".
        string screenId = (string)args[0] ?? "rituals-catalogue";

        string msg = $"(stub) would open UI '{screenId}' on the client side.";
        CommandLogHelper.DumpToServerLog(api, "openui", msg);
        return TestOutput.Success(msg);
    }
}
