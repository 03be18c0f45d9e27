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
            DataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "modshost-test-" + Guid.NewGuid().ToString("N"));
            last?.Session.Shutdown();
            last = this;
            Session = HostSession.Boot(HostSession.FindRepoRoot(AppContext.BaseDirectory), DataPath, Lines.Add, parts);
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
