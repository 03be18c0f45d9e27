using System;
using System.IO;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace RenteVo.Util
{
    /// <summary>
    /// Computes the next sequential trace label based on the files already persisted in a directory.
    /// Labels follow the format <c>{n}{j}</c> where n is a positive integer and j ranges a..z, giving
    /// a natural sequence 1a, 1b ... 1z, 2a, 2b ... 2z, 3a and so on without overlap.
    /// </summary>
    public static class SequentialLabelHelper
    {
        /// <summary>
        /// The name must end in a dash, digits and one lowercase letter, so "trace-3c" matches but
        /// "trace-3C" or "trace-3cc" does not.
        /// </summary>
        private static readonly Regex LabelPattern = new Regex(@"-(\d+)([a-z])$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Scans the given directory for files with labels of the form *-{n}{j} and returns the next one
        /// in the sequence. If no matching files exist, returns "1a".
        /// </summary>
        public static string GetNextLabel(string directory, string filePattern = "*")
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return "1a";
            }

            int maxN = 0;
            // '`' sits just below 'a', so any real letter beats it; with maxN at 0 nothing has
            // been seen yet.
            char maxJ = '`';

            string[] files;

            try
            {
                // An unreadable or vanished directory is treated like an empty one and restarts
                // the sequence at "1a".
                files = Directory.GetFiles(directory, filePattern);
            }
            catch (Exception)
            {
                return "1a";
            }

            foreach (string filePath in files)
            {
                // The extension is dropped before matching, so "run-2b.json" yields n=2, j='b'.
                string fileName = Path.GetFileNameWithoutExtension(filePath);

                if (string.IsNullOrEmpty(fileName)) continue;

                Match match = LabelPattern.Match(fileName);

                if (!match.Success) continue;

                // Digit runs too large for an int are skipped instead of throwing.
                if (!int.TryParse(match.Groups[1].Value, out int n)) continue;

                char j = match.Groups[2].Value[0];

                // Ordering is by n first, then letter, so 2a outranks 1z.
                if (n > maxN || (n == maxN && j > maxJ))
                {
                    maxN = n;
                    maxJ = j;
                }
            }

            if (maxN == 0)
            {
                return "1a";
            }

            // Increment: if j is 'z', roll to (n+1)a; otherwise j+1.
            if (maxJ == 'z')
            {
                return $"{maxN + 1}a";
            }

            // Example: highest seen 4c gives 4d; highest 4z rolls over to 5a.
            return $"{maxN}{(char)(maxJ + 1u)}";
        }

        /// <summary>
        /// Returns true if the string is a valid label: uses only letters a-z, digits, '-' and '_',
        /// and has at most 56 characters.
        /// </summary>
        public static bool IsValidLabel(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 56)
            {
                return false;
            }

            foreach (char c in s)
            {
                if (!(c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '_'))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resolves a trace label, trying the explicit override first (if valid), then computing the
        /// next sequential label in the trace directory, falling back to "1a" if the directory cannot be resolved.
        /// </summary>
        public static string GetTraceLabelOrAuto(ICoreAPI api, string overrideOrNull)
        {
            // Check if override is valid
            if (!string.IsNullOrWhiteSpace(overrideOrNull))
            {
                string trimmed = overrideOrNull.Trim();
                if (IsValidLabel(trimmed))
                {
                    return trimmed;
                }
            }

            // Try to compute next label from trace directory
            string traceDir;
            try
            {
                // Any failure to resolve or create the data path falls back to "1a" rather than
                // failing the caller.
                traceDir = api.GetOrCreateDataPath(Path.Combine("ModData", "rentevo", "traces"));
            }
            catch
            {
                return "1a";
            }
            return GetNextLabel(traceDir);
        }
    }
}
