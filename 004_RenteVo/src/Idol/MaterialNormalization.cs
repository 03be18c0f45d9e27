using System;
using System.Collections.Generic;

namespace RenteVo.Idol
{
    /// <summary>
    /// Canonicalises block material codes for idol template matching.
    /// Block codes like "game:ornategold-we" are reduced to "game:ornategold"
    /// so MaterialsPresent checks see a single material vocabulary regardless
    /// of how the player chose to orient or finish their stone.
    /// </summary>
    public static class MaterialNormalization
    {
        // Orientation suffixes. These never change the material type, only
        // which way it faces.
        private static readonly string[] ORIENTATION_SUFFIXES = new[]
        {
            "-ud", "-ns", "-we", "-up", "-down", "-north", "-south", "-east", "-west",
        };

        // Finish suffixes that define decorative surface variants of a base material.
        private static readonly string[] FINISH_SUFFIXES = new[]
        {
            "-cracked", "-normal", "-wattle",
        };

        // Normalise a raw material block code to its canonical form by
        // repeatedly stripping orientation and finish suffixes.
        //
        // Examples:
        //   "game:ornategold-we"            -> "game:ornategold"
        //   "game:stonebrick-cracked-ns"    -> "game:stonebrick"
        public static string Normalize(string materialCode)
        {
            // Null and empty input are returned as they are, not turned into an empty string.
            if (string.IsNullOrEmpty(materialCode)) return materialCode;

            string current = materialCode;
            bool changed;
            do
            {
                // The loop runs until neither list strips anything, so stacked suffixes in any
                // order come off, for example "-cracked-ns".
                changed = TryStripOneSuffix(ref current, ORIENTATION_SUFFIXES)
                       || TryStripOneSuffix(ref current, FINISH_SUFFIXES);
            } while (changed);

            return current;
        }

        // True when a suffix was stripped from the string.
        private static bool TryStripOneSuffix(ref string current, string[] suffixes)
        {
            for (int i = 0; i < suffixes.Length; i++)
            {
                var suffix = suffixes[i];
                if (current.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    // Only one suffix is stripped per call, and the first match in list order
                    // wins.
                    current = current.Substring(0, current.Length - suffix.Length);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Normalise a set of material codes into a new case-insensitive
        /// HashSet.
        /// </summary>
        public static HashSet<string> NormalizeSet(IEnumerable<string> materials)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (materials == null) return result;
            foreach (var raw in materials)
            {
                // Different raw codes that normalise to the same value collapse into one entry.
                result.Add(Normalize(raw));
            }
            return result;
        }

        /// <summary>Normalise each entry of a string array of material codes.</summary>
        public static string[] NormalizeArray(string[] materials)
        {
            if (materials == null) return Array.Empty<string>();
            var result = new string[materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                result[i] = Normalize(materials[i]);
            }
            return result;
        }
    }
}
