// Plain stand-in for the game's trapdoor behaviour: toggling opens or shuts it with a click at the trapdoor.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BEBehaviorTrapDoor : BlockEntityBehavior
    {
        public bool Opened;
        public Cuboidf[] ColSelBoxes;
        public BEBehaviorTrapDoor(BlockEntity blockentity) : base(blockentity) { }
        public void ToggleDoorState(IPlayer byPlayer, bool opened)
        {
            Opened = opened;
            Api.World.PlaySoundAt(new AssetLocation("sounds/block/door"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, byPlayer);
            Blockentity.MarkDirty(true);
        }
    }
}
