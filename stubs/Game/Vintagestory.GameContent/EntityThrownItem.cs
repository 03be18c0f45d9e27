// Plain stand-in for the game's thrown item entity: flies with its motion under gravity, sticks when
// it reaches a solid block and, by DropOnImpactChance, turns back into its item there.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public class EntityThrownItem : Entity
    {
        public ItemStack ProjectileStack;
        public Entity FiredBy;
        public float DropOnImpactChance = 1;
        public bool Stuck;
        public long msLaunch;
        public bool ShouldDespawn => !Alive;
        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (Stuck || World.Side != EnumAppSide.Server) return;
            Pos.Motion.Y -= 0.04 * dt * 30;
            var next = Pos.XYZ.Add(Pos.Motion.X * dt * 30, Pos.Motion.Y * dt * 30, Pos.Motion.Z * dt * 30);
            if (World.BlockAccessor.GetBlock(next.AsBlockPos).Id != 0)
            {
                Stuck = true;
                Pos.Motion.Set(0, 0, 0);
                if (World.Rand.NextDouble() < DropOnImpactChance) Die();
                return;
            }
            Pos.SetPos(next);
        }
    }
}
