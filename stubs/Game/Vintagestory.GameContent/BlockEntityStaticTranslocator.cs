// Plain stand-in for the game's static translocator: an entity stepping in is carried to the linked
// location (tpLocation), then didTeleport is called once it went through.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockEntityStaticTranslocator : BlockEntity
    {
        public BlockPos tpLocation;
        /// <summary>An entity in the translocator: with a linked location it arrives there, on top of the block.</summary>
        public virtual void OnEntityCollide(Entity entity)
        {
            if (tpLocation == null) return;
            entity.TeleportToDouble(tpLocation.X + 0.5, tpLocation.Y + 1, tpLocation.Z + 0.5, () => didTeleport(entity));
        }
        protected virtual void didTeleport(Entity entity) { }
    }
}
