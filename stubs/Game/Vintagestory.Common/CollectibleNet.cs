// Plain stand-in for the game's packet number helpers: doubles travel as their 64 bits.
namespace Vintagestory.Common
{
    public static class CollectibleNet
    {
        public static double DeserializeDouble(long v) => System.BitConverter.Int64BitsToDouble(v);
        public static double DeserializeDoublePrecise(long v) => v / 1048576.0;
    }
}
