// Plain stand-in for the game's rift system: the rifts by id.
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class ModSystemRifts : ModSystem
    {
        public Dictionary<int, Rift> riftsById = new Dictionary<int, Rift>();
    }
}
