// Plain stand-in for the game's dictionary that keeps insertion order (nothing removes from it here).
using System.Collections.Generic;

namespace Vintagestory.API.Datastructures
{
    public class OrderedDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public IEnumerable<TValue> ValuesOrdered => Values;
    }
}
