// Plain stand-in for the game's logger: every line goes to standard output.
using System;

namespace Vintagestory.API.Common
{
    public interface ILogger
    {
        void Notification(string format, params object[] args);
        void Event(string format, params object[] args);
        void Debug(string format, params object[] args);
        void VerboseDebug(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Warning(Exception e);
        void Error(string format, params object[] args);
        void Error(Exception e);
        void Audit(string format, params object[] args);
        void Build(string format, params object[] args);
        void Log(EnumLogType type, string format, params object[] args);
    }

    public enum EnumLogType { Chat, Build, VerboseDebug, Debug, Notification, Warning, Error, Fatal, Event, Audit, Worldgen, StoryEvent }

    /// <summary>
    /// The game's loggers also write to log files; this one only passes each formatted line, tagged
    /// with its prefix and log type, to the replaceable Output action.
    /// </summary>
    public class Logger : ILogger
    {
        public static Action<string> Output = Console.WriteLine;
        readonly string prefix;
        public Logger(string prefix) { this.prefix = prefix; }
        static string Fmt(string f, object[] a) { try { return a == null || a.Length == 0 ? f : string.Format(f, a); } catch (FormatException) { return f; } }
        public void Log(EnumLogType type, string format, params object[] args) => Output($"[{prefix} {type}] {Fmt(format, args)}");
        public void Notification(string format, params object[] args) => Log(EnumLogType.Notification, format, args);
        public void Event(string format, params object[] args) => Log(EnumLogType.Event, format, args);
        public void Debug(string format, params object[] args) => Log(EnumLogType.Debug, format, args);
        public void VerboseDebug(string format, params object[] args) => Log(EnumLogType.VerboseDebug, format, args);
        public void Warning(string format, params object[] args) => Log(EnumLogType.Warning, format, args);
        public void Warning(Exception e) => Log(EnumLogType.Warning, e.ToString());
        public void Error(string format, params object[] args) => Log(EnumLogType.Error, format, args);
        public void Error(Exception e) => Log(EnumLogType.Error, e.ToString());
        public void Audit(string format, params object[] args) => Log(EnumLogType.Audit, format, args);
        public void Build(string format, params object[] args) => Log(EnumLogType.Build, format, args);
    }
}
