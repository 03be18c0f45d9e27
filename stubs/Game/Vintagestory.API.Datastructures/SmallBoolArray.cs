// Plain stand-in for the game's per-face flags (e.g. which sides of a block are solid).
namespace Vintagestory.API.Datastructures
{
    public struct SmallBoolArray
    {
        public const int OnAllSides = 63;
        readonly int bits;
        public SmallBoolArray(int values) { bits = values; }
        public bool Any => bits != 0;
        public bool All => bits == OnAllSides;
        public bool this[int index] => (bits & (1 << index)) != 0;
    }
}
