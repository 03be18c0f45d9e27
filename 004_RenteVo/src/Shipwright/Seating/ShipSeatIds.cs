/*
 * Builds and reads seat ids made of a prefix followed by the anchor cell's x-y-z. Format writes
 * them, and TryMatchPrefix finds which prefix opens an id. TryParseAnchorPos reads the coordinates
 * back from the rest of the id. ShipSeat and ShipSeatReconciler both decode anchors through it.
 */
using System;
using System.Collections.Generic;
using RenteVo.Shipwright.Fixtures;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Seating
{
    /// <summary>
    /// The only place that knows the encoding of ship station ids.
    /// </summary>
    public static class ShipSeatIds
    {
        public const string SingleCellFixturePrefix = "ra-fixture-";
        public const string ChiseledWheelPrefix = "ra-cwheel-";
        public const string ChiseledOarPrefix = "ra-coar-";

        // Declaration order: the longest prefix is listed first.
        private static readonly string[] Prefixes =
        {
            SingleCellFixturePrefix,
            ChiseledWheelPrefix,
            ChiseledOarPrefix,
        };

        public static IReadOnlyList<string> AnchorPrefixes => Prefixes;

        /// <summary>
        /// Negative values keep their minus sign, so Format("ra-coar-", 5, -3, 2) gives
        /// "ra-coar-5--3-2".
        /// </summary>
        public static string Format(string prefix, int x, int y, int z)
            => $"{prefix}{x}-{y}-{z}";

        public static bool HasAnchorPrefix(string seatId)
            => TryMatchPrefix(seatId, out _, out _);

        /// <summary>Reads the anchor cell back out of a seat id written by <see cref="Format"/>
        /// (coordinates may be negative, e.g. "oar-5--3-2").</summary>
        public static bool TryParseAnchorPos(string seatId, out int x, out int y, out int z)
        {
            // All three outputs are zero on every false return.
            x = y = z = 0;
            if (!TryMatchPrefix(seatId, out _, out int bodyStart)) return false;
            // The body after the prefix must be exactly three signed integers joined by single
            // hyphens, so "5--3-2" splits as 5, -3, 2. Digits beyond int range make int.Parse
            // throw an OverflowException instead of returning false.
            var m = System.Text.RegularExpressions.Regex.Match(seatId.Substring(bodyStart), @"^(-?\d+)-(-?\d+)-(-?\d+)$");
            if (!m.Success) return false;
            x = int.Parse(m.Groups[1].Value); y = int.Parse(m.Groups[2].Value); z = int.Parse(m.Groups[3].Value);
            return true;
        }

        /// <summary>
        /// Returns the first listed prefix the id starts with, compared ordinally; null or empty
        /// ids match none.
        /// </summary>
        private static bool TryMatchPrefix(string seatId, out string prefix, out int bodyStart)
        {
            prefix = null;
            bodyStart = 0;
            if (string.IsNullOrEmpty(seatId)) return false;
            for (int i = 0; i < Prefixes.Length; i++)
            {
                if (seatId.StartsWith(Prefixes[i], StringComparison.Ordinal))
                {
                    prefix = Prefixes[i];
                    bodyStart = Prefixes[i].Length;
                    return true;
                }
            }
            return false;
        }
    }
}
