// Plain stand-in for the game's block behaviour of a trapdoor: the boxes come from its block entity (none in the stand-in).
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
namespace Vintagestory.GameContent
{
    public class BlockBehaviorTrapDoor : BlockBehavior
    {
        public BlockBehaviorTrapDoor(Block block) : base(block) { }
        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos, ref EnumHandling handled) => null;
        public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos, ref EnumHandling handled) => null;
        public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos, ref EnumHandling handled) => null;
    }
}
