// Plain stand-in for the game's array helpers.
using System.Linq;

namespace Vintagestory.API.Util
{
    public static class ArrayExtensions
    {
        public static T[] Append<T>(this T[] array, T value) => array.Concat(new[] { value }).ToArray();
        public static T[] Append<T>(this T[] array, params T[] values) => array.Concat(values ?? new T[0]).ToArray();
    }
}
