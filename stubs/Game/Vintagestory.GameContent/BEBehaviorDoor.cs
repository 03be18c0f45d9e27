// Plain stand-in for the game's door behaviour: an interaction toggles the door open or shut.
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public class BEBehaviorDoor : BlockEntityBehavior
    {
        public Vintagestory.API.MathTools.Cuboidf[] ColSelBoxes => new[] { Opened ? new Vintagestory.API.MathTools.Cuboidf(0, 0, 0, 1, 1, 0.1f) : Vintagestory.API.MathTools.Cuboidf.Default() };
        public bool Opened;
        public BEBehaviorDoor(BlockEntity blockentity) : base(blockentity) { }
        /// <summary>
        /// Always toggles and plays no sound in this stub, whereas the game's door also checks
        /// whether it may be opened and plays its sound.
        /// </summary>
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling)
        {
            ToggleDoorState(byPlayer, !Opened);
            handling = EnumHandling.PreventDefault;
            return true;
        }
        public void ToggleDoorState(IPlayer byPlayer, bool opened) { Opened = opened; Blockentity.MarkDirty(true); }
        protected float getRotateYRad(IPlayer byPlayer, BlockSelection blockSel) => (float)System.Math.Round((byPlayer?.Entity?.Pos.Yaw ?? 0) / Vintagestory.API.MathTools.GameMath.PIHALF) * Vintagestory.API.MathTools.GameMath.PIHALF;
    }
}
