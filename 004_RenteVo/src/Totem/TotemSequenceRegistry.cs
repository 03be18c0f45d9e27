using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Totem
{
    /// <summary>
    /// Shared coordination layer for totem sequence generation. Ensures that
    /// TotemSequenceGenerator instances are created in a deterministic order and
    /// that no two types produce identical sequences (salt mitigation).
    /// </summary>
    public class TotemSequenceRegistry
    {
        /// <summary>
        /// Maximum salt attempts per type before resolution fails with an exception.
        /// Prevents infinite loops in pathological cases while allowing
        /// meaningful salt search for real type counts.
        /// </summary>
        public const int MAX_SALT_ATTEMPTS = 120;

        private readonly HashSet<string> pendingTypes = new HashSet<string>();
        private readonly Dictionary<string, TotemSequenceGenerator> generators = new Dictionary<string, TotemSequenceGenerator>();
        private bool isResolved;
        public int WorldSeed { get; }

        public TotemSequenceRegistry(int worldSeed)
        {
            WorldSeed = worldSeed;
        }

        /// <summary>
        /// Adds a type ID to the pending list. Does not generate a sequence yet
        /// (generation is deferred to Resolve()).
        /// </summary>
        public void Register(string totemTypeId)
        {
            if (string.IsNullOrEmpty(totemTypeId)) return;

            // Already has a generated sequence — nothing to do
            if (generators.ContainsKey(totemTypeId)) return;

            pendingTypes.Add(totemTypeId);

            // Invalidate prior resolution so Resolve() recomputes
            if (isResolved)
            {
                isResolved = false;
            }
        }

        /// <summary>
        /// Finalizes sequence generation. Sorts all types by descending priority
        /// (hash-derived), generates sequences with salt search for collision avoidance,
        /// and marks the registry as resolved.
        /// </summary>
        public void Resolve()
        {
            // Every type already holding a generator is regenerated along with the pending ones.
            // Adding one new type can therefore change the salt, and so the sequence, of types
            // resolved earlier.
            var allTypes = new HashSet<string>(generators.Keys);
            foreach (var pending in pendingTypes)
            {
                allTypes.Add(pending);
            }
            // The pending list is emptied before generation. If the search below throws, those IDs
            // survive only if they were placed before the failure.
            pendingTypes.Clear();

            // Sort by descending priority (largest hash first) for deterministic ordering
            var sortedTypes = allTypes
                .Select(id => (id, priority: ComputeTypePriority(id)))
                .OrderByDescending(t => t.priority)
                .ThenBy(t => t.id, StringComparer.Ordinal)
                .ToList();

            // If an exception is thrown further down, generators keeps only the types placed
            // before the failing one, and IsResolved stays false.
            generators.Clear();
            var usedSequences = new HashSet<string>();

            // Types earlier in the order claim their salt-0 sequence first. Later types that
            // collide step up the salt until their sequence is unused.
            foreach (var (typeId, _) in sortedTypes)
            {
                bool found = false;
                for (int salt = 0; salt < MAX_SALT_ATTEMPTS; salt++)
                {
                    var gen = new TotemSequenceGenerator(WorldSeed, typeId, salt);
                    var key = PermutationKey(gen.GetFullSequence());
                    // HashSet.Add returns false on a duplicate key, so a claimed sequence is never
                    // handed out twice.
                    if (usedSequences.Add(key))
                    {
                        generators[typeId] = gen;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // All salt attempts failed — fail loudly rather than
                    // registering a duplicate sequence.
                    throw new InvalidOperationException(
                        $"Failed to find a unique permutation for totem type " +
                        $"'{typeId}' after {MAX_SALT_ATTEMPTS} salt attempts. " +
                        $"This indicates a hash distribution bug or an " +
                        $"unreasonably large number of registered types.");
                }
            }

            isResolved = true;
        }

        public bool IsResolved => isResolved;

        /// <summary>
        /// Returns the cached permutation for a resolved type. Returns null if
        /// the registry has not been resolved or the type is unknown.
        /// </summary>
        public int[] GetSequence(string totemTypeId)
        {
            // A type that was registered but not yet resolved has no generator and also yields
            // null here.
            if (!generators.TryGetValue(totemTypeId, out var gen))
                return null;
            return gen.GetFullSequence();
        }

        /// <summary>
        /// Returns the cached generator for a resolved type. Returns null if
        /// the type is not registered or the registry is not resolved.
        /// </summary>
        public TotemSequenceGenerator GetGenerator(string totemTypeId)
        {
            if (!generators.TryGetValue(totemTypeId, out var gen))
                return null;
            return gen;
        }

        /// <summary>
        /// Returns all registered type IDs after resolution. Empty before.
        /// </summary>
        public IReadOnlyCollection<string> ResolvedTypes
            => generators.Keys.ToList().AsReadOnly();

        /// <summary>
        /// Returns a multi-line summary of all registered totem types and their
        /// sequences, suitable for debug diagnostics.
        /// </summary>
        public string GetDiagnosticSummary()
        {
            if (generators.Count == 0) return "(no sequences registered)";

            int maxNameLen = generators.Keys.Max(k => k.Length);

            var lines = new List<string>();
            foreach (var kvp in generators.OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var gen = kvp.Value;
                var seqStr = string.Join(", ", gen.GetFullSequence());
                var nameStr = kvp.Key.PadRight(maxNameLen);
                var priority = ComputeTypePriority(kvp.Key);
                // Salt is only printed when it is non-zero, so the output shows which types were
                // moved off their natural sequence by a collision.
                var saltStr = gen.Salt > 0 ? $" (salt={gen.Salt}, priority=0x{priority:X8})" : "";
                lines.Add($"  {nameStr}: [{seqStr}]{saltStr}");
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Returns true iff every registered type has a unique sequence.
        /// Call after Resolve() to verify salt search produced valid unique
        /// permutations for all types.
        /// </summary>
        public bool ValidateAllUnique()
        {
            var seen = new HashSet<string>();
            foreach (var gen in generators.Values)
            {
                var key = PermutationKey(gen.GetFullSequence());
                if (!seen.Add(key))
                    return false;
            }
            return true;
        }

        // ---- Helpers ---------------------------------------------------------------

        /// <summary>
        /// Computes a deterministic priority for a type ID using a FNV-1a style
        /// hash.
        /// </summary>
        private static int ComputeTypePriority(string totemTypeId)
        {
            // This is the FNV-1a 32-bit offset basis, reinterpreted as a signed int. The result
            // may be negative, and that is fine for ordering.
            int hash = unchecked((int)2166136261);
            // Each UTF-16 char is hashed as one unit rather than as bytes. The multiply is
            // expected to wrap in the default unchecked context.
            foreach (char c in totemTypeId)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return hash;
        }

        private static string PermutationKey(int[] permutation)
        {
            // The comma separator keeps multi-digit entries apart, so [1,23] and [12,3] produce
            // different keys.
            return string.Join(",", permutation);
        }
    }
}
