/*
 * Converts text into a value of one of the six leaf types the field model collects, and formats
 * values back to text for display. TryParse picks its branch by exact type and reports failure as
 * false plus a readable message. Numbers use the invariant culture, so "1.5" means the same under
 * every locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RenteVo.Config
{
    public static class ConfigValueParser
    {
        /// <summary>
        /// With a null raw, the string branch succeeds with null and a List&lt;string&gt; becomes
        /// empty. Numbers fail normally, and bool fails through the catch.
        /// </summary>
        public static bool TryParse(Type type, string raw, out object? value, out string? error)
        {
            value = null;
            error = null;

            try
            {
                if (type == typeof(bool))
                {
                    var b = ParseBool(raw);
                    if (b == null)
                    {
                        error = $"Cannot parse '{raw}' as bool. Use: true/false, on/off, 1/0, yes/no.";
                        return false;
                    }
                    value = b.Value;
                    return true;
                }

                if (type == typeof(int))
                {
                    // Integer style allows surrounding whitespace and a sign but no group
                    // separators, so " -5 " gives -5 while "1,000" fails.
                    if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                    {
                        error = $"Cannot parse '{raw}' as int.";
                        return false;
                    }
                    value = v;
                    return true;
                }

                if (type == typeof(float))
                {
                    // Float style accepts a decimal point and an exponent, so "1e3" gives 1000.
                    if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    {
                        error = $"Cannot parse '{raw}' as float.";
                        return false;
                    }
                    value = v;
                    return true;
                }

                if (type == typeof(double))
                {
                    if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    {
                        error = $"Cannot parse '{raw}' as double.";
                        return false;
                    }
                    value = v;
                    return true;
                }

                if (type == typeof(string))
                {
                    value = raw;
                    return true;
                }

                // Empty entries are dropped before trimming. "a,,b" gives [a, b], but "a, ,b"
                // gives [a, "", b].
                if (type == typeof(List<string>))
                {
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        value = new List<string>();
                        return true;
                    }
                    value = raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
                               .Select(s => s.Trim())
                               .ToList();
                    return true;
                }

                // Any other type fails here, including nullable and enum types.
                error = $"Unsupported config field type: {type.Name}. Only bool, int, float, double, string, and List<string> are supported.";
                return false;
            }
            catch (Exception ex)
            {
                // Reached, for example, when raw is null on the bool branch.
                error = $"Failed to parse '{raw}': {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Matching ignores case but not whitespace, so "YES" gives true and " true" gives null.
        /// </summary>
        public static bool? ParseBool(string s)
        {
            switch (s.ToLowerInvariant())
            {
                case "true": case "on": case "yes": case "1": return true;
                case "false": case "off": case "no": case "0": return false;
                default: return null;
            }
        }

        /// <summary>
        /// Lists display as "[a, b]", or "[]" when empty. Floats and doubles use invariant "G", so
        /// 0.5 always prints "0.5".
        /// </summary>
        public static string Format(object? value)
        {
            if (value == null) return "(null)";
            if (value is bool b) return b ? "true" : "false";
            if (value is List<string> list) return list.Count == 0 ? "[]" : "[" + string.Join(", ", list) + "]";
            if (value is float f) return f.ToString("G", CultureInfo.InvariantCulture);
            if (value is double d) return d.ToString("G", CultureInfo.InvariantCulture);
            return value.ToString() ?? "(null)";
        }
    }
}
