// Plain stand-in for the game's firepit block entity: how long its fuel burns.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityFirepit : BlockEntity
    {
        public float fuelBurnTime, maxFuelBurnTime;
        public void setBlockState(string state) { }
    }
}
