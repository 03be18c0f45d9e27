// Plain stand-in for the game's string helpers: parsing with a fallback value.
using System.Globalization;

namespace Vintagestory.API.Util
{
    public static class StringUtil
    {
        public static float ToFloat(this string text, float defaultValue = 0) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : defaultValue;
        public static string UcFirst(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        public static bool ToBool(this string text, bool defaultValue = false) =>
            text == null ? defaultValue : text.ToLowerInvariant() is "true" or "yes" or "1" || (text.ToLowerInvariant() is not ("false" or "no" or "0") && defaultValue);
    }
}
