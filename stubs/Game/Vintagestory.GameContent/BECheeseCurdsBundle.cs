// Plain stand-in for the game's cheese curds bundle block entity: the angle its mesh is turned by.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BECheeseCurdsBundle : BlockEntity
    {
        public float MeshAngle;
    }
}
