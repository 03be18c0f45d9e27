using System.Text;

namespace RenteVo.Config
{
    public static class ConfigText
    {
        /// <summary>
        /// Split CamelCase into words for default field labels.
        /// TotemDrainAmount → "Totem Drain Amount"
        /// HintTier2Enabled  → "Hint Tier 2 Enabled"
        /// LogTotemLifecycleVerbose → "Log Totem Lifecycle Verbose"
        /// </summary>
        public static string Prettify(string? name)
        {
            // A null name returns "", and an empty name is returned unchanged.
            if (string.IsNullOrEmpty(name)) return name ?? "";
            var sb = new StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i > 0 && NeedsSpaceBefore(name, i))
                {
                    sb.Append(' ');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// CamelCase boundary rules:
        ///   - lower or digit→UPPER: "drainAmount" → drain Amount, "2Enabled" → 2 Enabled
        ///   - letter→digit: "Tier2" → Tier 2
        ///   - uppercase run followed by upper+lower: "HTTPServer" → HTTP Server
        /// </summary>
        private static bool NeedsSpaceBefore(string s, int i)
        {
            char c = s[i];
            char prev = s[i - 1];

            // Lower or digit followed by uppercase: split
            if (char.IsUpper(c))
            {
                // Examples: "drainAmount" gives "drain Amount", and "2Enabled" gives "2 Enabled".
                if (char.IsLower(prev) || char.IsDigit(prev))
                {
                    return true;
                }
            }

            // Uppercase followed by upper-then-lower: split before the current upper
            // (handles "HTTPServer" → "HTTP" + "Server")
            if (char.IsUpper(c) && char.IsUpper(prev) &&
                i + 1 < s.Length && char.IsLower(s[i + 1]))
            {
                return true;
            }

            // Letter followed by digit: split
            if (char.IsDigit(c) && char.IsLetter(prev))
            {
                return true;
            }

            return false;
        }
    }
}
