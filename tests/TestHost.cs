// Boots the same host code the program starts with, capturing what it prints.
using System;
using System.Collections.Generic;
using System.IO;
using ModsHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class TestHost
    {
        public readonly List<string> Lines = new();
        public readonly HostSession Session;
        public readonly string DataPath;
        /// <summary>The world booted last; booting another leaves it first, as the game does.</summary>
        static TestHost last;

        public TestHost(params string[] parts) : this(parts, null) { }

        /// <summary>Boots on a given data folder (e.g. one holding mod configs), else a new one.</summary>
        public TestHost(string[] parts, string dataPath)
        {
            DataPath = dataPath ?? NewDataPath();
            last?.Session.Shutdown();
            last = this;
            Session = HostSession.Boot(HostSession.FindRepoRoot(AppContext.BaseDirectory), DataPath, Lines.Add, parts);
        }

        static string NewDataPath() => Path.Combine(Path.GetTempPath(), "modshost-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>Boots the parts on a data folder (a new one unless given) whose ModConfig holds the given files.</summary>
        public static TestHost WithModConfig(string[] parts, string dataPath, params (string file, string json)[] configs) =>
            new TestHost(parts, ModConfigFolder(dataPath, configs));

        /// <summary>A data folder (a new one unless given) whose ModConfig holds the given files.</summary>
        public static string ModConfigFolder(string dataPath, params (string file, string json)[] configs)
        {
            dataPath ??= NewDataPath();
            Directory.CreateDirectory(Path.Combine(dataPath, "ModConfig"));
            foreach (var (file, json) in configs) File.WriteAllText(Path.Combine(dataPath, "ModConfig", file), json);
            return dataPath;
        }

        /// <summary>Runs lines and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            int start = Lines.Count;
            foreach (var l in lines) Session.Execute(l);
            return string.Join("\n", Lines.GetRange(start, Lines.Count - start));
        }

        public string All => string.Join("\n", Lines);
    }
}
