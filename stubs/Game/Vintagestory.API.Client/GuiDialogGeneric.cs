// Plain stand-in for the game's generic dialog: a dialog with a title.
namespace Vintagestory.API.Client
{
    public abstract class GuiDialogGeneric : GuiDialog
    {
        public string DialogTitle;
        protected GuiDialogGeneric(string dialogTitle, ICoreClientAPI capi) : base(capi) { DialogTitle = dialogTitle; }
        public virtual bool IsInRangeOfBlock(Vintagestory.API.MathTools.BlockPos blockEntityPos) => capi.World.Player.Entity.Pos.DistanceTo(blockEntityPos.ToVec3d().Add(0.5, 0.5, 0.5)) <= capi.World.Player.WorldData.PickingRange;
    }
}
