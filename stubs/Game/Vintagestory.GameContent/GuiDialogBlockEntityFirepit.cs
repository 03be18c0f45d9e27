// Plain stand-in for the game's firepit dialog: slot clicks go to the firepit as block entity packets.
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class GuiDialogBlockEntityFirepit : GuiDialogBlockEntity
    {
        public GuiDialogBlockEntityFirepit(string dialogTitle, BlockPos blockEntityPos, ICoreClientAPI capi) : base(dialogTitle, blockEntityPos, capi) { }
        protected void SendInvPacket(object packet) => capi.Network.SendBlockEntityPacket(BlockEntityPosition.X, BlockEntityPosition.Y, BlockEntityPosition.Z, packet);
    }
}
