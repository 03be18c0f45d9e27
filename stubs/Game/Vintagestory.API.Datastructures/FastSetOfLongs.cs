// Plain stand-in for the game's set of longs (chunk indexes touched by light spreading).
using System.Collections;
using System.Collections.Generic;

namespace Vintagestory.API.Datastructures
{
    public class FastSetOfLongs : IEnumerable<long>
    {
        readonly HashSet<long> set = new HashSet<long>();
        public int Count => set.Count;
        public bool Add(long value) => set.Add(value);
        public IEnumerator<long> GetEnumerator() => set.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
