// Plain stand-in for the game's translations and constants: Lang reads the parts' lang files, else gives the key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Vintagestory.API.Config
{
    public static class Lang
    {
        public static readonly Dictionary<string, string> Entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static string CurrentLocale = "en";
        static string Format(string value, object[] args)
        {
            if (args == null || args.Length == 0) return value;
            try { return string.Format(CultureInfo.InvariantCulture, value, args); } catch (FormatException) { return value; }
        }
        static string Lookup(string key)
        {
            if (key == null) return null;
            if (Entries.TryGetValue(key, out var v)) return v;
            if (!key.Contains(':') && Entries.TryGetValue("game:" + key, out v)) return v;
            return null;
        }
        public static string Get(string key, params object[] args) => Format(Lookup(key) ?? key, args);
        /// <summary>
        /// langcode is ignored: the key is looked up in the single Entries table, while the game
        /// looks it up in the named language.
        /// </summary>
        public static string GetL(string langcode, string key, params object[] args) => Get(key, args);
        public static string GetIfExists(string key, params object[] args) { var v = Lookup(key); return v == null ? null : Format(v, args); }
        /// <summary>
        /// findWildcarded is ignored, so wildcard entries never count here; the game also checks
        /// them when it is true.
        /// </summary>
        public static bool HasTranslation(string key, bool findWildcarded = true) => Lookup(key) != null;
        public static string GetMatching(string key, params object[] args)
        {
            var v = Lookup(key);
            if (v == null)
            {
                var hit = Entries.FirstOrDefault(kv => kv.Key.Contains('*') && new Vintagestory.API.Common.AssetLocation(kv.Key).WildCardMatch(new Vintagestory.API.Common.AssetLocation(key)));
                v = hit.Value;
            }
            return Format(v ?? key, args);
        }
        public static string GetWithFallback(string key, string fallbackKey, params object[] args) => Lookup(key) != null ? Get(key, args) : Get(fallbackKey, args);
    }

    public static class GlobalConstants
    {
        public const string DefaultDomain = "game";
        public const float TooHotToTouchTemperature = 300;
        public const float DefaultPickingRange = 4.5f;
        public const int GeneralChatGroup = 0;
        public static int CurrentChatGroup = 0;
        public static float GuiGearRotJitter;
        public const int HotBarInvClassName_Count = 10;
        public const string hotBarInvClassName = "hotbar";
        public const string backpackInvClassName = "backpack";
        public const string characterInvClassName = "character";
        public const string creativeInvClassName = "creative";
        public const string mousecursorInvClassName = "mouse";
        public const float PhysicsFrameTime = 1 / 30f;
        public static int ChunkSize = 32;
        public static float GravityPerSecond = 0.37f;
        public static float CurrentWindSpeedClient;
        public static string[] IgnoredStackAttributes = { "temperature" };
        public static readonly CultureInfo DefaultCultureInfo = CultureInfo.InvariantCulture;
    }

    public static class GamePaths
    {
        /// <summary>
        /// This stub puts its data under the system temp folder; the game uses its own data folder
        /// in the user profile.
        /// </summary>
        public static string DataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "modshost");
        public static string ModConfig => System.IO.Path.Combine(DataPath, "ModConfig");
        public static string Logs => System.IO.Path.Combine(DataPath, "Logs");
        public static string Cache => System.IO.Path.Combine(DataPath, "Cache");
    }

    public static class RuntimeEnv
    {
        public static bool DebugOutOfRangeBlockAccess;
        public static float GUIScale = 1;
        public static string OS = "Linux";
        public static int MainThreadId = System.Environment.CurrentManagedThreadId;
    }
}
