// Plain stand-in for the game's insertion-ordered dictionary (the stand-in only adds, so Values keep that order).
using System.Collections.Generic;

namespace Vintagestory.API.Datastructures
{
    public class OrderedDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public IEnumerable<TValue> ValuesOrdered => Values;
    }
}
