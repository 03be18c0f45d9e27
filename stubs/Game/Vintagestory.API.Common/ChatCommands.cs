// Plain stand-in for the game's chat command tree and its argument parsers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumCommandStatus { NoSuchCommand, Success, Error, UnknownError, Deferred }
    public enum EnumCallerType { Player, Console, Block, Entity }
    public enum EnumParseResult { Good, Bad, DependsOnSubsequent, Deferred }
    public enum EnumTextCommandArgType { Word, Int, Float, Bool, All, Pos }

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;
        public object Data;
        public object[] MessageParams;
        public string ErrorCode;
        public static TextCommandResult Success(string message = "", object data = null) => new TextCommandResult { Status = EnumCommandStatus.Success, StatusMessage = message, Data = data };
        public static TextCommandResult Error(string message, string errorCode = "") => new TextCommandResult { Status = EnumCommandStatus.Error, StatusMessage = message, ErrorCode = errorCode };
        public static TextCommandResult Deferred => new TextCommandResult { Status = EnumCommandStatus.Deferred };
    }

    public class Caller
    {
        public EnumCallerType Type = EnumCallerType.Player;
        public IPlayer Player;
        public Entity Entity;
        public Vec3d Pos;
        public int FromChatGroupId;
        public string CallerPrivileges;
        public bool HasPrivilege(string privilege) => Player == null || Player.HasPrivilege(privilege);
    }

    public class CmdArgs
    {
        readonly List<string> words;
        public CmdArgs(string raw) { words = (raw ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(); }
        public int Length => words.Count;
        public string PeekWord(string defaultValue = null) => words.Count > 0 ? words[0] : defaultValue;
        public string PopWord(string defaultValue = null) { if (words.Count == 0) return defaultValue; var w = words[0]; words.RemoveAt(0); return w; }
        public float? PopFloat(float? defaultValue = null) { var w = PopWord(); return w != null && float.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : defaultValue; }
        public string PopAll() { var s = string.Join(" ", words); words.Clear(); return s; }
        public override string ToString() => string.Join(" ", words);
    }

    public interface ICommandArgumentParser
    {
        string ArgumentName { get; }
        bool IsMandatoryArg { get; }
        bool IsMissing { get; }
        object GetValue();
        void SetValue(object data);
        EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null);
        void PreProcess(TextCommandCallingArgs args);
        string LastErrorMessage { get; }
    }

    public class AsyncParseResults { public EnumParseResult Status; }

    /// <summary>One argument: parses its words from the command line with a function.</summary>
    public class ArgParser : ICommandArgumentParser
    {
        readonly Func<CmdArgs, Caller, (bool ok, object value, string error)> parse;
        readonly object defaultValue;
        object value;
        public ArgParser(string name, bool mandatory, Func<CmdArgs, Caller, (bool, object, string)> parse, object defaultValue = null)
        { ArgumentName = name; IsMandatoryArg = mandatory; this.parse = parse; this.defaultValue = defaultValue; }
        public string ArgumentName { get; }
        public bool IsMandatoryArg { get; }
        public bool IsMissing { get; private set; }
        public string LastErrorMessage { get; private set; }
        public object GetValue() => value;
        public void SetValue(object data) => value = data;
        public void PreProcess(TextCommandCallingArgs args) { value = defaultValue; IsMissing = false; LastErrorMessage = null; }
        public EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null)
        {
            if (args.RawArgs.Length == 0)
            {
                IsMissing = true;
                if (IsMandatoryArg) { LastErrorMessage = $"Missing argument {ArgumentName}"; return EnumParseResult.Bad; }
                return EnumParseResult.Good;
            }
            var (ok, v, err) = parse(args.RawArgs, args.Caller);
            if (!ok) { LastErrorMessage = err ?? $"Invalid {ArgumentName}"; return EnumParseResult.Bad; }
            value = v; return EnumParseResult.Good;
        }
    }

    public interface ICommandArgumentParsers
    {
        ICommandArgumentParser Word(string argName);
        ICommandArgumentParser OptionalWord(string argName);
        ICommandArgumentParser WordRange(string argName, params string[] words);
        ICommandArgumentParser Int(string argName);
        ICommandArgumentParser OptionalInt(string argName, int? defaultValue = null);
        ICommandArgumentParser IntRange(string argName, int min, int max);
        ICommandArgumentParser OptionalIntRange(string argName, int min, int max, int defaultValue = 0);
        ICommandArgumentParser Float(string argName);
        ICommandArgumentParser OptionalFloat(string argName, float? defaultValue = null);
        ICommandArgumentParser Double(string argName);
        ICommandArgumentParser OptionalDouble(string argName, double defaultValue = 0);
        ICommandArgumentParser Bool(string argName, string trueAlias = "on");
        ICommandArgumentParser OptionalBool(string argName, string trueAlias = "on");
        ICommandArgumentParser All(string argName);
        ICommandArgumentParser OptionalAll(string argName);
        ICommandArgumentParser Count(string argName);
        ICommandArgumentParser WorldPosition(string argName);
        ICommandArgumentParser OptionalWorldPosition(string argName);
        ICommandArgumentParser OnlinePlayer(string argName);
    }

    public class CommandArgumentParsers : ICommandArgumentParsers
    {
        readonly ICoreAPI api;
        public CommandArgumentParsers(ICoreAPI api) { this.api = api; }
        static (bool, object, string) ParseInt(CmdArgs a) { var w = a.PopWord(); return int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? (true, i, null) : (false, null, $"Not a number: {w}"); }
        static (bool, object, string) ParseFloat(CmdArgs a) { var w = a.PopWord(); return float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? (true, f, null) : (false, null, $"Not a number: {w}"); }
        static (bool, object, string) ParseDouble(CmdArgs a) { var w = a.PopWord(); return double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? (true, f, null) : (false, null, $"Not a number: {w}"); }
        static (bool, object, string) ParseBool(CmdArgs a, string trueAlias)
        {
            var w = a.PopWord()?.ToLowerInvariant();
            if (w == trueAlias || w == "true" || w == "1" || w == "on" || w == "yes") return (true, true, null);
            if (w == "false" || w == "0" || w == "off" || w == "no") return (true, false, null);
            return (false, null, $"Not a boolean: {w}");
        }
        static (bool, object, string) ParseIntRange(CmdArgs a, int min, int max)
        {
            var r = ParseInt(a); if (!r.Item1) return r;
            int i = (int)r.Item2; return i < min || i > max ? (false, null, $"Number must be between {min} and {max}") : r;
        }
        (bool, object, string) ParsePos(CmdArgs a, Caller caller)
        {
            var basePos = caller?.Pos ?? caller?.Entity?.Pos.XYZ ?? new Vec3d();
            var parts = new double[3];
            for (int i = 0; i < 3; i++)
            {
                var w = a.PopWord();
                if (w == null) return (false, null, "Missing coordinate");
                bool rel = w.StartsWith("~");
                var num = rel ? w.Substring(1) : w;
                double v = num.Length == 0 ? 0 : double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;
                if (double.IsNaN(v)) return (false, null, $"Not a coordinate: {w}");
                double b = i == 0 ? basePos.X : i == 1 ? basePos.Y : basePos.Z;
                parts[i] = rel ? b + v : v;
            }
            return (true, new Vec3d(parts[0], parts[1], parts[2]), null);
        }
        public ICommandArgumentParser Word(string argName) => new ArgParser(argName, true, (a, c) => (true, a.PopWord(), null));
        public ICommandArgumentParser OptionalWord(string argName) => new ArgParser(argName, false, (a, c) => (true, a.PopWord(), null));
        public ICommandArgumentParser WordRange(string argName, params string[] words) => new ArgParser(argName, true, (a, c) => { var w = a.PopWord(); return words.Contains(w) ? (true, w, null) : (false, null, $"Must be one of {string.Join(", ", words)}"); });
        public ICommandArgumentParser Int(string argName) => new ArgParser(argName, true, (a, c) => ParseInt(a));
        public ICommandArgumentParser OptionalInt(string argName, int? defaultValue = null) => new ArgParser(argName, false, (a, c) => ParseInt(a), defaultValue);
        public ICommandArgumentParser IntRange(string argName, int min, int max) => new ArgParser(argName, true, (a, c) => ParseIntRange(a, min, max));
        public ICommandArgumentParser OptionalIntRange(string argName, int min, int max, int defaultValue = 0) => new ArgParser(argName, false, (a, c) => ParseIntRange(a, min, max), defaultValue);
        public ICommandArgumentParser Float(string argName) => new ArgParser(argName, true, (a, c) => ParseFloat(a));
        public ICommandArgumentParser OptionalFloat(string argName, float? defaultValue = null) => new ArgParser(argName, false, (a, c) => ParseFloat(a), defaultValue);
        public ICommandArgumentParser Double(string argName) => new ArgParser(argName, true, (a, c) => ParseDouble(a));
        public ICommandArgumentParser OptionalDouble(string argName, double defaultValue = 0) => new ArgParser(argName, false, (a, c) => ParseDouble(a), defaultValue);
        public ICommandArgumentParser Bool(string argName, string trueAlias = "on") => new ArgParser(argName, true, (a, c) => ParseBool(a, trueAlias));
        public ICommandArgumentParser OptionalBool(string argName, string trueAlias = "on") => new ArgParser(argName, false, (a, c) => ParseBool(a, trueAlias), false);
        public ICommandArgumentParser All(string argName) => new ArgParser(argName, true, (a, c) => (true, a.PopAll(), null));
        public ICommandArgumentParser OptionalAll(string argName) => new ArgParser(argName, false, (a, c) => (true, a.PopAll(), null), "");
        public ICommandArgumentParser Count(string argName) => new ArgParser(argName, true, (a, c) => { var r = ParseInt(a); return r.Item1 && (int)r.Item2 < 0 ? (false, null, "Count must be positive") : r; });
        public ICommandArgumentParser WorldPosition(string argName) => new ArgParser(argName, true, ParsePos);
        public ICommandArgumentParser OptionalWorldPosition(string argName) => new ArgParser(argName, false, ParsePos);
        public ICommandArgumentParser OnlinePlayer(string argName) => new ArgParser(argName, true, (a, c) =>
        {
            var w = a.PopWord(); var p = api.World.AllOnlinePlayers.FirstOrDefault(pl => pl.PlayerName.Equals(w, StringComparison.OrdinalIgnoreCase));
            return p != null ? (true, p, null) : (false, null, $"No such player: {w}");
        });
    }

    public class TextCommandCallingArgs
    {
        public Caller Caller;
        public CmdArgs RawArgs;
        public string Command;
        public string SubCmdCode;
        public List<ICommandArgumentParser> Parsers = new List<ICommandArgumentParser>();
        public int ArgCount => Parsers.Count;
        public object this[int index] => Parsers[index].GetValue();
        public object LastArg => Parsers.Count > 0 ? Parsers[Parsers.Count - 1].GetValue() : null;
    }

    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    public interface IChatCommand
    {
        string Name { get; }
        string Description { get; }
        IChatCommand WithDescription(string description);
        IChatCommand WithAdditionalInformation(string detail);
        IChatCommand WithExamples(params string[] examaples);
        IChatCommand WithAlias(params string[] name);
        IChatCommand WithRootAlias(string name);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand RequiresPlayer();
        IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
        IChatCommand HandleWith(OnCommandDelegate handler);
        IChatCommand BeginSubCommand(string name);
        IChatCommand BeginSubCommands(params string[] name);
        IChatCommand EndSubCommand();
        IChatCommand IgnoreAdditionalArgs();
        IChatCommand this[string name] { get; }
        IChatCommand Validate();
    }

    public interface IChatCommandApi : IEnumerable<KeyValuePair<string, IChatCommand>>
    {
        IChatCommand Create(string name);
        IChatCommand Create();
        IChatCommand Get(string name);
        IChatCommand GetOrCreate(string name);
        IChatCommand this[string name] { get; }
        CommandArgumentParsers Parsers { get; }
        void Execute(string commandName, TextCommandCallingArgs args, Action<TextCommandResult> onCommandComplete = null);
    }

    public class ChatCommand : IChatCommand
    {
        public ChatCommand Parent;
        public readonly Dictionary<string, ChatCommand> Subs = new Dictionary<string, ChatCommand>(StringComparer.OrdinalIgnoreCase);
        public ICommandArgumentParser[] ArgParsers = new ICommandArgumentParser[0];
        public OnCommandDelegate Handler;
        public string Privilege;
        public bool PlayerRequired, IgnoreExtra;
        readonly ChatCommandApi owner;
        public ChatCommand(ChatCommandApi owner, string name, ChatCommand parent) { this.owner = owner; Name = name; Parent = parent; }
        public string Name { get; set; }
        public string Description { get; private set; }
        public IChatCommand WithDescription(string description) { Description = description; return this; }
        /// <summary>
        /// This stub discards the detail text, and WithExamples below discards the examples. The
        /// game keeps both for its command help output.
        /// </summary>
        public IChatCommand WithAdditionalInformation(string detail) => this;
        public IChatCommand WithExamples(params string[] examaples) => this;
        public IChatCommand WithAlias(params string[] names)
        {
            foreach (var n in names) { if (Parent != null) Parent.Subs[n] = this; else owner.Commands[n] = this; }
            return this;
        }
        public IChatCommand WithRootAlias(string name) { owner.Commands[name] = this; return this; }
        public IChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
        public IChatCommand RequiresPlayer() { PlayerRequired = true; return this; }
        public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { ArgParsers = parsers; return this; }
        public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
        public IChatCommand BeginSubCommand(string name) { if (Subs.TryGetValue(name, out var old)) return old; var c = new ChatCommand(owner, name, this); Subs[name] = c; return c; }
        public IChatCommand BeginSubCommands(params string[] names) { var c = (ChatCommand)BeginSubCommand(names[0]); foreach (var n in names.Skip(1)) Subs[n] = c; return c; }
        public IChatCommand EndSubCommand() => Parent;
        public IChatCommand IgnoreAdditionalArgs() { IgnoreExtra = true; return this; }
        public IChatCommand this[string name] => Subs.TryGetValue(name, out var c) ? c : null;
        public IChatCommand Validate() => this;

        public TextCommandResult Execute(TextCommandCallingArgs args)
        {
            if (Privilege != null && !args.Caller.HasPrivilege(Privilege)) return TextCommandResult.Error("No privilege: " + Privilege);
            if (PlayerRequired && args.Caller.Player == null) return TextCommandResult.Error("This command requires a player");
            var next = args.RawArgs.PeekWord();
            if (next != null && Subs.TryGetValue(next, out var sub))
            {
                args.RawArgs.PopWord(); args.SubCmdCode = next;
                return sub.Execute(args);
            }
            args.Parsers = ArgParsers.ToList();
            foreach (var p in ArgParsers)
            {
                p.PreProcess(args);
                if (p.TryProcess(args) == EnumParseResult.Bad) return TextCommandResult.Error(p.LastErrorMessage);
            }
            if (Handler == null)
            {
                return Subs.Count > 0 ? TextCommandResult.Error("Choose a subcommand: " + string.Join(", ", Subs.Keys.Distinct())) : TextCommandResult.Error("No handler");
            }
            return Handler(args);
        }
    }

    public class ChatCommandApi : IChatCommandApi
    {
        public readonly Dictionary<string, ChatCommand> Commands = new Dictionary<string, ChatCommand>(StringComparer.OrdinalIgnoreCase);
        public ChatCommandApi(ICoreAPI api) { Parsers = new CommandArgumentParsers(api); }
        public CommandArgumentParsers Parsers { get; }
        public IChatCommand GetOrCreate(string name) => Get(name) ?? Create(name);
        public IChatCommand Create(string name) { var c = new ChatCommand(this, name, null); Commands[name] = c; return c; }
        public IChatCommand Create() => new ChatCommand(this, null, null);
        public IChatCommand Get(string name) => Commands.TryGetValue(name, out var c) ? c : null;
        public IChatCommand this[string name] => Get(name);
        public IEnumerator<KeyValuePair<string, IChatCommand>> GetEnumerator() => Commands.Select(kv => new KeyValuePair<string, IChatCommand>(kv.Key, kv.Value)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public void Execute(string commandName, TextCommandCallingArgs args, Action<TextCommandResult> onCommandComplete = null)
        {
            var r = Commands.TryGetValue(commandName, out var c) ? c.Execute(args) : new TextCommandResult { Status = EnumCommandStatus.NoSuchCommand, StatusMessage = "No such command: " + commandName };
            onCommandComplete?.Invoke(r);
        }
    }
}
