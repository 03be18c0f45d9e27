// Plain stand-in for the game's lantern block entity: the metal it is made of.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BELantern : BlockEntity
    {
        public string material = "copper";
    }
}
