using System;
using System.Collections.Generic;
using System.Linq;
using RenteVo.Config;

namespace RenteVo.Anchor
{
    /// <summary>
    /// Generates a fresh, collision-free anchor signature for a latitude: glyphs sampled with
    /// replacement from the latitude's visible alphabet, with the owner's existing glyph pool
    /// preferred on a configured number of random slots (Sigil dialect). Whether a candidate is
    /// already taken is decided by the caller.
    /// Pure (no Vintage Story type) — testable in isolation.
    /// </summary>
    public sealed class AnchorSignatureGenerator
    {
        private const int MaxRandomAttempts = 256;

        private readonly IGlyphVisibilityClassifier _classifier;
        private readonly Random _rng;

        public AnchorSignatureGenerator(IGlyphVisibilityClassifier classifier, Random rng)
        {
            _classifier = classifier ?? throw new ArgumentNullException(nameof(classifier));
            _rng = rng ?? throw new ArgumentNullException(nameof(rng));
        }

        /// <summary>
        /// Collects every glyph appearing across an owner's existing records' signatures — the
        /// "Sigil dialect" pool built passively from what the owner has already used.
        /// </summary>
        public static HashSet<string> CollectGlyphPool(IEnumerable<AnchorRecord> ownerRecords)
        {
            var pool = new HashSet<string>(StringComparer.Ordinal);
            if (ownerRecords == null) return pool;
            foreach (var rec in ownerRecords)
            {
                foreach (var glyph in AnchorSignatureFormat.Split(rec.Signature))
                    pool.Add(glyph);
            }
            return pool;
        }

        /// <summary>
        /// Attempts to find an unused signature for <paramref name="latitude"/>.
        /// </summary>
        /// <param name="isTaken">
        /// Returns true if a candidate signature is already in use; null treats every candidate as free.
        /// </param>
        /// <param name="ownerGlyphPool">
        /// The owner's existing glyph pool (<see cref="CollectGlyphPool"/>), used as the Sigil
        /// dialect hint; may be empty/null for a first anchor.
        /// </param>
        /// <param name="cfg">
        /// Supplies the alphabet (<see cref="AnchorConfig.AnchorGlyphAlphabet"/>),
        /// <see cref="AnchorConfig.SignatureLength"/> and <see cref="AnchorConfig.DialectSlots"/>.
        /// </param>
        public bool TryGenerate(double latitude, IReadOnlyCollection<string> ownerGlyphPool, AnchorConfig cfg, Func<string, bool> isTaken, out string signature, out string failReason)
        {
            signature = "";
            failReason = "";
            if (cfg == null) { failReason = "no anchor config"; return false; }
            // A null predicate means the first random draw is always accepted.
            isTaken ??= _ => false;
            // Signatures have at least one glyph even if the configured length is 0 or negative.
            int length = Math.Max(1, cfg.SignatureLength);

            var visible = _classifier.FilterVisible(latitude, cfg.AnchorGlyphAlphabet ?? Array.Empty<string>());
            if (visible.Count == 0) { failReason = "no alphabet glyph rises at this latitude"; return false; }

            // Pool ∩ Alphabet: the owner's pool filtered to glyphs that rise at THIS latitude, in
            // latitude order.
            var poolVisible = new List<string>();
            if (ownerGlyphPool != null && ownerGlyphPool.Count > 0)
            {
                foreach (var g in visible)
                    if (ownerGlyphPool.Contains(g)) poolVisible.Add(g);
            }

            // Clamped to the range 0 to length. DialectSlots 5 with length 3 gives 3; -1 gives 0.
            int dialectSlots = Math.Min(Math.Max(0, cfg.DialectSlots), length);
            // The dialect is used only when at least dialectSlots distinct pool glyphs are visible
            // here; otherwise every slot draws from the full visible set.
            bool useDialect = poolVisible.Count >= dialectSlots && dialectSlots > 0;

            // Random search first.
            for (int attempt = 0; attempt < MaxRandomAttempts; attempt++)
            {
                var candidate = DrawOnce(visible, poolVisible, useDialect, dialectSlots, length);
                // Random draws may repeat a candidate, so up to 256 predicate calls can test fewer
                // distinct signatures.
                if (!isTaken(candidate))
                {
                    signature = candidate;
                    return true;
                }
            }

            // Exhaustive fallback: enumerate the local signature space (capped) and take the first
            // candidate not already taken.
            long universe = 1;
            for (int i = 0; i < length; i++)
            {
                // Size of the local space is visible.Count^length. For 12 glyphs and length 4 that
                // is 20,736.
                universe *= visible.Count;
                // Capped at 4,000,000. When the cap applies, only the first 4,000,000 index
                // combinations are ever enumerated and the rest are never tried.
                if (universe > 4_000_000) { universe = 4_000_000; break; }
            }
            // start from a random offset so a heavily-taken local space doesn't always favor the
            // same low-index candidates.
            long start = (long)(_rng.NextDouble() * universe);
            var indices = new int[length];
            for (long step = 0; step < universe; step++)
            {
                // The step counter wraps so the walk visits each index in [0, universe) exactly
                // once.
                long v = (start + step) % universe;
                for (int slot = 0; slot < length; slot++)
                {
                    // Decodes v as base-visible.Count digits, with slot 0 least significant. With
                    // 3 glyphs and v = 5, slot 0 gets index 2 and slot 1 gets index 1.
                    indices[slot] = (int)(v % visible.Count);
                    v /= visible.Count;
                }
                var candidate = new string[length];
                for (int slot = 0; slot < length; slot++) candidate[slot] = visible[indices[slot]];
                // The fallback ignores the dialect and draws only from the visible alphabet.
                var sig = AnchorSignatureFormat.Join(candidate);
                if (!isTaken(sig))
                {
                    signature = sig;
                    return true;
                }
            }

            // Reached only when every enumerated candidate was reported taken.
            failReason = "local signature space exhausted";
            return false;
        }

        private string DrawOnce(List<string> local, List<string> dialect, bool useDialect, int dialectSlots, int length)
        {
            // Pick which slot(s), if any, are "dialect slots" — chosen uniformly at random, at most
            // once each, so up to dialectSlots ≤ length slots draw from the pool instead of local.
            var isDialectSlot = new bool[length];
            if (useDialect)
            {
                // Fisher-Yates a small prefix over the slot indices.
                var slotIndices = new int[length];
                for (int i = 0; i < length; i++) slotIndices[i] = i;
                for (int i = 0; i < dialectSlots; i++)
                {
                    // j is chosen from [i, length), so each chosen slot index is distinct and
                    // exactly dialectSlots slots are marked.
                    int j = i + _rng.Next(length - i);
                    (slotIndices[i], slotIndices[j]) = (slotIndices[j], slotIndices[i]);
                    isDialectSlot[slotIndices[i]] = true;
                }
            }

            var glyphs = new string[length];
            for (int i = 0; i < length; i++)
            {
                var source = useDialect && isDialectSlot[i] ? dialect : local;
                // Glyphs are drawn with replacement, so a signature can repeat a glyph in several
                // slots.
                glyphs[i] = source[_rng.Next(source.Count)];
            }
            return AnchorSignatureFormat.Join(glyphs);
        }
    }
}
