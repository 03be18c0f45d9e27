// Plain stand-in for the game's chisel-editable chiseled block entity: how much of each material is left to carve with.
namespace Vintagestory.GameContent
{
    public class BlockEntityChisel : BlockEntityMicroBlock
    {
        public virtual void UpdateVoxel(Vintagestory.API.Common.IPlayer byPlayer) => MarkDirty(true);
        public ushort[] AvailMaterialQuantities;
    }
}
