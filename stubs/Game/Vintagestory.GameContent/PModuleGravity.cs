// Plain stand-in for the game's gravity step of player physics: pulls the motion down while airborne.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
namespace Vintagestory.GameContent
{
    public class PModuleGravity
    {
        public double GravityPerSecond = 0.37;
        public virtual void DoApply(float dt, Entity entity, EntityPos pos, EntityControls controls)
        {
            if (!entity.OnGround && !entity.Swimming) pos.Motion.Y -= GravityPerSecond * dt;
        }
    }
}
