using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GardaRio.Entities;

/// <summary>
/// Thrown empty can entity: same physical behavior as a thrown item (EntityThrownItem).
/// Settles with random pitch/roll when stuck so the can doesn't stand upright.
/// </summary>
public class EntityThrownEmptyCan : EntityThrownItem
{
    private bool _hasSettled;
    private float _settledPitch;
    private float _settledRoll;

    /// <summary>
    /// When the entity dies (normal death reason), drop the projectile stack so the can is not lost.
    /// </summary>
    public override void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource? damageSourceForDeath = null)
    {
        // Only a genuine death on the server drops the can, and only once while the entity is
        // still alive. Despawns for other reasons do not drop it.
        if (reason == EnumDespawnReason.Death && Api.Side == EnumAppSide.Server && Alive && ProjectileStack != null)
        {
            // Ensure stack is resolved before dropping it
            ProjectileStack.ResolveBlockOrItem(World);
            // A clone is dropped so the spawned item does not share its stack with the dying
            // projectile.
            World.SpawnItemEntity(ProjectileStack.Clone(), Pos.XYZ, new Vintagestory.API.MathTools.Vec3d(0, 0.1, 0));
        }
        base.Die(reason, damageSourceForDeath);
    }

    public override void OnGameTick(float dt)
    {
        bool airborne = false;

        // Entity hit detection (uses FiredBy; if it's gone we skip that check, rest still works)
        if (Api.Side == EnumAppSide.Server && !ShouldDespawn)
        {
            // Hit checks run while the can is flying, or while it is stuck but still moving
            // noticeably.
            if (!Stuck || Pos.Motion.Length() * 4 > 0.1)
            {
                if (World.GetNearestEntity(Pos.XYZ, 5, 5, (e) =>
                {
                    if (e.EntityId == EntityId) return false;
                    // The thrower is ignored for the first 500 ms after launch so the can does not
                    // hit them as it leaves their hand.
                    if (FiredBy != null && e.EntityId == FiredBy.EntityId && World.ElapsedMilliseconds - msLaunch < 500) return false;
                    if (!e.IsInteractable) return false;
                    return e.SelectionBox.ToDouble().Translate(e.Pos.X, e.Pos.Y, e.Pos.Z).ShortestDistanceFrom(Pos.X, Pos.Y, Pos.Z) < 0.4;
                }) != null)
                {
                    // Dropping on impact is suppressed for this tick only, then restored after the
                    // base tick. An entity hit therefore does not turn the can into a dropped
                    // item.
                    DropOnImpactChance = 0f;
                    airborne = true;
                }
            }
        }

        base.OnGameTick(dt);

        if (airborne)
            DropOnImpactChance = 1f;

        // Randomize pitch/roll when stuck so we don't stay upright
        if (Api.Side == EnumAppSide.Server && Stuck)
        {
            // The random pitch and roll are rolled once per landing and reapplied every tick.
            // Otherwise the base tick would reset them, or they would jitter.
            if (!_hasSettled)
            {
                _settledPitch = (float)(World.Rand.NextDouble() * GameMath.TWOPI);
                _settledRoll = (float)(World.Rand.NextDouble() * GameMath.TWOPI);
                _hasSettled = true;
            }
            Pos.Pitch = _settledPitch;
            Pos.Roll = _settledRoll;
        }
        else if (!Stuck)
        {
            // Leaving the stuck state allows a new random orientation on the next landing.
            _hasSettled = false;
        }
    }
}
