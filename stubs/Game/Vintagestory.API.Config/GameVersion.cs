// Plain stand-in for the game's version constants and comparison.
using System;

namespace Vintagestory.API.Config
{
    public static class GameVersion
    {
        public const string ShortGameVersion = "1.22.4";
        public static bool IsNewerVersionThan(string version, string reference)
            => Version.TryParse(version, out var a) && Version.TryParse(reference, out var b) && a > b;
    }
}
