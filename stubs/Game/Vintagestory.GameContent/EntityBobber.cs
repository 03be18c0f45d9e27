// Plain stand-in for the game's fishing bobber: reeling in takes the hooked fish, if any.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public class EntityBobber : Entity
    {
        protected Entity caughtFish;
        protected string bobberState = "floating";
        public virtual void TryCatchFish(EntityAgent entityCatcher)
        {
            bobberState = caughtFish != null ? "caught" : "empty";
        }
    }
}
