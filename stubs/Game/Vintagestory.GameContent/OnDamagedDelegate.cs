// Plain stand-in for the game's health damage hook: returns the damage after a listener's change.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public delegate float OnDamagedDelegate(float damage, DamageSource dmgSource);
}
