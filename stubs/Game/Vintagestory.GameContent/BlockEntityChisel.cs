// Plain stand-in for the game's chisel-editable chiseled block entity: how much of each material is left to carve with.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityChisel : BlockEntityMicroBlock
    {
        public virtual void UpdateVoxel(Vintagestory.API.Common.IPlayer byPlayer) => MarkDirty(true);
        public ushort[] AvailMaterialQuantities;
        public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data) => base.OnReceivedClientPacket(player, packetid, data);
        public void AddMaterial(Block block, out bool isFull, bool compareToPickBlock, ushort quantity) { isFull = false; }
    }
}
