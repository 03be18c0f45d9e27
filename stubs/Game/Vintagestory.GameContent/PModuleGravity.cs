// Plain stand-in for the game's physics modules: gravity, applied to an entity's motion while it is not on the ground.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public class PModuleGravity
    {
        public void DoApply(float dt, Entity entity, EntityPos pos, EntityControls controls) { }
    }
}
