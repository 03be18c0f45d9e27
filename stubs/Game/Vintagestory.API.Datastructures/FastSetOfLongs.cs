// Plain stand-in for the game's set of longs (chunk indexes touched by light spreading).
using System.Collections.Generic;
namespace Vintagestory.API.Datastructures
{
    public class FastSetOfLongs : HashSet<long> { }
}
