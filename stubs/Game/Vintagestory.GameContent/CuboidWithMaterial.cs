// Plain stand-in for the game's chiseled-block cuboid: a voxel box (maxima exclusive) and a material index.
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class CuboidWithMaterial : Cuboidi
    {
        public byte Material;
    }
}
