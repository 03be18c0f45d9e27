using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RenteVo.Config
{
    /// <summary>
    /// Short, one-line descriptions pulled from the compiler's XML doc comments.
    ///
    /// The game only ships a mod's .dll (and mod-config json) to a player, not the .xml
    /// the compiler emits alongside it, so this file is usually absent. Every lookup
    /// returns null in that case and the caption stays blank: no exception, no placeholder.
    /// </summary>
    public static class ConfigDocs
    {
        /// <summary>
        /// This is loaded lazily and at most once; a missing or unreadable file caches an empty
        /// map, so later lookups never retry.
        /// </summary>
        private static Dictionary<string, string>? _summaries;

        /// <summary>Summary for a property, or null if there is none / no XML file is present.</summary>
        public static string? SummaryFor(string memberKey)
        {
            if (_summaries == null) _summaries = Load();
            return _summaries.TryGetValue(memberKey, out var s) ? s : null;
        }

        private static Dictionary<string, string> Load()
        {
            var map = new Dictionary<string, string>(System.StringComparer.Ordinal);
            try
            {
                // Location can be empty when the assembly was loaded from bytes, and in that case
                // no docs are read.
                string? dll = typeof(ConfigDocs).Assembly.Location;
                if (string.IsNullOrEmpty(dll)) return map;
                string xml = Path.ChangeExtension(dll, ".xml");
                if (!File.Exists(xml)) return map;

                foreach (var member in XDocument.Load(xml).Descendants("member"))
                {
                    string? name = (string?)member.Attribute("name");
                    // Only property members ("P:") are kept, because ConfigField.XmlDocMemberKey
                    // only ever asks for property keys.
                    if (name == null || !name.StartsWith("P:", System.StringComparison.Ordinal)) continue;
                    var summary = member.Element("summary");
                    if (summary == null) continue;
                    string one = ToOneLine(Flatten(summary));
                    // If a member is listed twice, the later entry wins.
                    if (one.Length > 0) map[name] = one;
                }
            }
            catch { /* Never let doc text break the menu; captions just stay blank. */ }
            return map;
        }

        // <see cref="x"/> markup collapses to its last dot-segment (or its langword).
        private static string Flatten(XElement el)
        {
            var sb = new StringBuilder();
            foreach (XNode n in el.Nodes())
            {
                if (n is XText t) { sb.Append(t.Value); continue; }
                if (n is XElement e)
                {
                    string tag = e.Name.LocalName;
                    if (tag == "see" || tag == "seealso")
                    {
                        string? cref = (string?)e.Attribute("cref");
                        string? kw = (string?)e.Attribute("langword");
                        if (!string.IsNullOrEmpty(cref)) sb.Append(LastSegment(cref));
                        else if (!string.IsNullOrEmpty(kw)) sb.Append(kw);
                        else sb.Append(Flatten(e));
                        continue;
                    }
                    sb.Append(Flatten(e));
                }
            }
            return sb.ToString();
        }

        private static string LastSegment(string cref)
        {
            // The "P:" or "T:" kind prefix is stripped first, so "P:A.B.C" yields "C".
            int colon = cref.IndexOf(':');
            string body = colon >= 0 ? cref.Substring(colon + 1) : cref;
            int dot = body.LastIndexOf('.');
            return dot >= 0 ? body.Substring(dot + 1) : body;
        }

        private static string ToOneLine(string raw)
        {
            string s = Whitespace.Replace(raw, " ").Trim();
            if (s.Length == 0) return s;

            // End at the first sentence boundary, but never before a short fragment, so a
            // "U+0394." or "(0.70)." abbreviation can't truncate the text to a few characters.
            int dot = s.IndexOf(". ", System.StringComparison.Ordinal);
            // For example, "Ratio (0.70). More" has its dot at index 11, so it is not cut; a
            // boundary at index 20 or later is cut just after the period.
            if (dot >= 20) s = s.Substring(0, dot + 1);

            // The text is capped at 150 characters plus "...", so the caption never exceeds 153
            // characters.
            if (s.Length > 150) s = s.Substring(0, 150).TrimEnd() + "...";
            return s;
        }

        private static readonly Regex Whitespace = new Regex(@"\s+", RegexOptions.Compiled);
    }
}
