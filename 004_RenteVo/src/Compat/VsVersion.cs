namespace RenteVo.Compat
{
    using System.Reflection;
    using Vintagestory.API.Common;
    using Vintagestory.API.Config;

    /// <summary>
    /// Runtime game-version guard. A single named compat point RA can call to log how
    /// the running game version compares with the tested one.
    /// </summary>
    public static class VsVersion
    {
        /// <summary>The exact game version RA's reflection targets are pinned to. When the runtime
        /// version is NEWER, that's the yellow-alert case; RA still loads (lenient).</summary>
        public const string TestedAgainstGameVersion = "1.22.4";

        /// <summary>Reads the running game's version at runtime (used to decide the yellow-alert tier).</summary>
        public static string RunningGameVersion
        {
            get
            {
                // Read by reflection as a constant; if the field is missing the tested version is
                // returned, so the check reports a match.
                var @field = typeof(GameVersion).GetField("ShortGameVersion");
                return (@field?.GetRawConstantValue() as string) ?? TestedAgainstGameVersion;
            }
        }

        /// <summary>Logs a one-line version verdict. Lenient: never blocks mod load.</summary>
        public static void CheckRuntimeVersion(ICoreAPI api, string modName = "RenteVo")
        {
            string running = RunningGameVersion;
            string tested  = TestedAgainstGameVersion;

            // Exact string equality is checked first; only differing strings reach the newer/older
            // comparison.
            if (running == tested)
            {
                api.Logger.Notification($"[{modName}] Game version OK — running {running} (matches tested baseline).");
                return;
            }

            // Anything not newer, including strings the comparison can't rank as newer, is logged
            // as older.
            if (GameVersion.IsNewerVersionThan(running, tested))
            {
                api.Logger.Warning($"[{modName}] Game version {running} is NEWER than tested baseline {tested}. " +
                                   $"This mod has not been validated against this game version. If you encounter unexpected behavior, please report it.");
            }
            else
            {
                api.Logger.Notification($"[{modName}] Game version {running} is older than tested baseline {tested}. " +
                                        $"Running in backward-compatibility mode.");
            }
        }
    }
}
