// Plain stand-in for the game's pit kiln block entity: it only fires while the area around it is loaded (the stand-in's world always is).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityPitKiln : BlockEntity
    {
        public bool IsAreaLoaded() => true;
    }
}
