// Plain stand-in for the game's packet number encoding: doubles travel as fixed-point longs.
namespace Vintagestory.Common
{
    public static class CollectibleNet
    {
        public static long SerializeDouble(double v) => (long)(v * 16384);
        public static double DeserializeDouble(long v) => v / 16384.0;
        public static long SerializeDoublePrecise(double v) => (long)(v * 1048576);
        public static double DeserializeDoublePrecise(long v) => v / 1048576.0;
    }
}
