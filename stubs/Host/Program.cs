// The program's start: boots every part and reads lines from standard input until end or "quit".
using System;
using System.IO;

namespace ModsHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = HostSession.FindRepoRoot(AppContext.BaseDirectory) ?? Directory.GetCurrentDirectory();
            string data = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "modshost-data");
            var session = HostSession.Boot(root, data, Console.WriteLine);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                session.Execute(line);
            }
            session.Shutdown();
            return 0;
        }
    }
}
