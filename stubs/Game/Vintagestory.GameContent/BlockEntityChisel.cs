// Plain stand-in for the game's chiseled block entity (the one players carve).
namespace Vintagestory.GameContent
{
    public class BlockEntityChisel : BlockEntityMicroBlock
    {
        public ushort[] AvailMaterialQuantities;
    }
}
