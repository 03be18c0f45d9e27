using System;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace RenteVo.Totem
{
    /// <summary>
    /// Generates deterministic Fisher-Yates permutations for pentagram vertex activation order.
    /// Revealed elements are always prefix-stable: changing the reveal count never changes
    /// which elements are revealed, only how many are shown.
    /// </summary>
    public class TotemSequenceGenerator
    {
        public const int VERTEX_COUNT = 5;

        private const int DEFAULT_FNV_OFFSET_BASIS = unchecked((int)0x811C9DC5);
        private const int SECOND_HALF_OFFSET_BASIS = unchecked((int)0x9328CBBD);
        private const int FNV_32_PRIME = 16777619;

        // The salt is folded into the hash offset basis of both position seeds,
        // so different salts yield different permutations.
        private readonly int[] sequence;

        public int Salt { get; }
        public int WorldSeed { get; }
        public string TotemTypeId { get; }

        public TotemSequenceGenerator(int worldSeed, string totemTypeId, int salt = 0)
        {
            if (string.IsNullOrEmpty(totemTypeId))
                throw new ArgumentException("Totem type ID must not be null or empty.", nameof(totemTypeId));

            WorldSeed = worldSeed;
            TotemTypeId = totemTypeId;
            Salt = salt;
            sequence = GeneratePermutation(worldSeed, totemTypeId, salt);
        }

        /// <summary>
        /// Returns a copy so callers cannot alter the cached order.
        /// </summary>
        public int[] GetFullSequence() => (int[])sequence.Clone();

        public int[] RevealSequenceElements(int count)
        {
            // Count is clamped to 0..5; negative gives an empty array.
            int n = Math.Max(0, Math.Min(count, VERTEX_COUNT));
            var result = new int[n];
            System.Array.Copy(sequence, result, n);
            return result;
        }

        /// <summary>
        /// Validates that the player's activation order matches the start of the sequence.
        /// An empty order is accepted as no-op.
        /// </summary>
        public bool ValidateOrder(int[] activationOrder)
        {
            if (activationOrder == null || activationOrder.Length == 0)
                return true;

            // Longer than five never matches; a prefix of any length up to five is accepted.
            if (activationOrder.Length > VERTEX_COUNT)
                return false;

            for (int i = 0; i < activationOrder.Length; i++)
            {
                if (activationOrder[i] != sequence[i])
                    return false;
            }

            return true;
        }

        private static int[] GeneratePermutation(int worldSeed, string totemTypeId, int salt)
        {
            var perm = new int[VERTEX_COUNT];
            // Vertices are numbered 1 to 5, not 0 to 4.
            for (int i = 0; i < VERTEX_COUNT; i++)
                perm[i] = i + 1;

            var rng = new LCGRandom();
            rng.SetWorldSeed(worldSeed);
            // Two different offset bases give two independent seeds from the same id, and the salt
            // is XORed into both so a salt changes both halves.
            int firstHalfSeed = ComputeFnv1aHash(totemTypeId, DEFAULT_FNV_OFFSET_BASIS ^ salt);
            int secondHalfSeed = ComputeFnv1aHash(totemTypeId, SECOND_HALF_OFFSET_BASIS ^ salt);
            rng.InitPositionSeed(firstHalfSeed, secondHalfSeed);

            // Fisher-Yates from the end; j ranges over 0..i inclusive, giving every order an equal
            // chance for a fair generator.
            for (int i = VERTEX_COUNT - 1; i > 0; i--)
            {
                int j = rng.NextInt(i + 1);
                if (i != j)
                {
                    (perm[i], perm[j]) = (perm[j], perm[i]);
                }
            }

            return perm;
        }

        /// <summary>
        /// Classic 32-bit FNV-1a hash over UTF-16 code units. Seed is the offset basis.
        /// </summary>
        private static int ComputeFnv1aHash(string input, int seed)
        {
            int hash = seed;
            for (int i = 0; i < input.Length; i++)
            {
                // Each UTF-16 unit is XORed in whole, not split into bytes; the multiply wraps as
                // the project builds unchecked.
                hash ^= input[i];
                hash *= FNV_32_PRIME;
            }
            return hash;
        }
    }
}
