// Plain stand-in for the game's block entity dialogs: a titled dialog bound to a block position.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public abstract class GuiDialogBlockEntity : GuiDialog
    {
        public string DialogTitle;
        public BlockPos BlockEntityPosition;
        protected GuiDialogBlockEntity(string dialogTitle, BlockPos blockEntityPos, ICoreClientAPI capi) : base(capi)
        {
            DialogTitle = dialogTitle;
            BlockEntityPosition = blockEntityPos;
        }
    }
}
