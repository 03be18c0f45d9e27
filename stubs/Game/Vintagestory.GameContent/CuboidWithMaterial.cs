// Plain stand-in for the game's chiseled-block cuboid: a voxel box (X2/Y2/Z2 exclusive) with a material index.
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class CuboidWithMaterial : Cuboidi
    {
        public byte Material;
        public int SizeXYZ => (X2 - X1) * (Y2 - Y1) * (Z2 - Z1);
    }
}
