// Plain stand-in for the game's data structures: a set of longs (e.g. the chunk indexes a light change touched).
using System.Collections.Generic;
namespace Vintagestory.API.Datastructures
{
    public class FastSetOfLongs : HashSet<long> { }
// Plain stand-in for the game's set of longs (chunk indexes touched by light spreading).
using System.Collections;

    public class FastSetOfLongs : IEnumerable<long>
    {
        readonly HashSet<long> set = new HashSet<long>();
        public int Count => set.Count;
        public bool Add(long value) => set.Add(value);
        public IEnumerator<long> GetEnumerator() => set.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
