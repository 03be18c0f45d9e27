// Plain stand-in for the game's data structures: a set of longs (e.g. the chunk indexes a light change touched).
using System.Collections.Generic;
namespace Vintagestory.API.Datastructures
{
    public class FastSetOfLongs : HashSet<long> { }
}
