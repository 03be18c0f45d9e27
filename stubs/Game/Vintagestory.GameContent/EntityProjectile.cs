// Plain stand-in for the game's flying projectile (arrow, spear): the stack it was shot as.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public class EntityProjectile : Entity
    {
        public ItemStack ProjectileStack;
    }
}
