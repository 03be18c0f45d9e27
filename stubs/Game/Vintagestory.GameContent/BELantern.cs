// Plain stand-in for the game's lantern block entity: the metal it is made of.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BELantern : BlockEntity
    {
        public string material = "copper", lining, glass;
        public float MeshAngle;
        public void DidPlace(string material, string lining, string glass) { this.material = material; this.lining = lining; this.glass = glass; }
    }
}
