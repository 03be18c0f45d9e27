// Plain stand-in for the game's liquid properties (attributes.waterTightContainerProps of an item).
namespace Vintagestory.GameContent
{
    public class WaterTightContainableProps
    {
        public float ItemsPerLitre = 1;
    }
}
