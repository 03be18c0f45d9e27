// Plain stand-in for the game's shape references.
namespace Vintagestory.API.Common
{
    public class CompositeShape
    {
        public AssetLocation Base;
        public string[] IgnoreElements;
        public float rotateX, rotateY, rotateZ;
    }
}
