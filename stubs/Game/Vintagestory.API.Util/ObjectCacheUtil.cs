// Plain stand-in for the game's per-api object cache.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    public static class ObjectCacheUtil
    {
        /// <summary>
        /// Values go here per api, not into api.ObjectCache as in the game.
        /// </summary>
        static readonly ConditionalWeakTable<ICoreAPI, Dictionary<string, object>> caches = new();

        public static T GetOrCreate<T>(ICoreAPI api, string key, Func<T> onRequireCreate)
        {
            var cache = caches.GetOrCreateValue(api);
            if (!cache.TryGetValue(key, out var value)) cache[key] = value = onRequireCreate();
            return (T)value;
        }
    }
}
