// Plain stand-in for the game's chisel-editable chiseled block entity: how much of each material is left to carve with.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityChisel : BlockEntityMicroBlock
    {
        public virtual void UpdateVoxel(Vintagestory.API.Common.IPlayer byPlayer) => MarkDirty(true);
        public ushort[] AvailMaterialQuantities;
        /// <summary>Packet 1010 is a voxel edit: voxel x, y, z, 1 to add (0 to remove), the material index.</summary>
        public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
        {
            if (packetid == 1010 && data?.Length >= 5)
            {
                ConvertToVoxels(out var voxels, out var materials);
                voxels[data[0], data[1], data[2]] = data[3] == 1;
                materials[data[0], data[1], data[2]] = data[4];
                SetData(voxels, materials);
                UpdateVoxel(player);
            }
            base.OnReceivedClientPacket(player, packetid, data);
        }
        public void AddMaterial(Block block, out bool isFull, bool compareToPickBlock, ushort quantity) { isFull = false; }
    }
}
