// Plain stand-in for the game's growing block entities (grass, crops): they catch up on growth when ticked (growth is not simulated).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityFastForwardGrowth : BlockEntity
    {
        protected virtual int RainHeightOffset => 0;
        protected virtual void Update(float dt) { }
        protected void SendFullUpdateToClient() => MarkDirty(true);
    }
}
