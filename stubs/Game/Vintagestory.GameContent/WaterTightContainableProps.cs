// Plain stand-in for the game's liquid properties (an item's "waterTightContainerProps" attribute).
namespace Vintagestory.GameContent
{
    public class WaterTightContainableProps
    {
        public bool Containable;
        public float ItemsPerLitre = 1;
    }
}
