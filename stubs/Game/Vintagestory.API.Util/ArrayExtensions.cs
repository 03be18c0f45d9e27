// Plain stand-in for the game's array helpers.
using System;

namespace Vintagestory.API.Util
{
    public static class ArrayExtensions
    {
        public static T[] Append<T>(this T[] array, params T[] values)
        {
            var r = new T[array.Length + (values?.Length ?? 0)];
            array.CopyTo(r, 0); values?.CopyTo(r, array.Length);
            return r;
        }
    }
}
