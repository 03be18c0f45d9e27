// Plain stand-in for the game's throwable items: releasing the right click throws one of the held stack as the
// entity its "thrownEntity" attribute names (the stack as its ProjectileStack, fired by the thrower along its view).
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.Common;

namespace Vintagestory.GameContent
{
    public class ItemThrowable : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            handling = EnumHandHandling.PreventDefault;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            if (byEntity.World is not GameWorldBase world || world.Side != EnumAppSide.Server) return;
            if (!world.EntityTypes.TryGetValue(new AssetLocation(Attributes?["thrownEntity"].AsString() ?? ""), out var type)) return;
            if (world.ClassRegistry.CreateEntity(type.Class) is not EntityThrownItem thrown) return;
            thrown.Code = type.Code;
            thrown.ProjectileStack = slot.TakeOut(1);
            thrown.FiredBy = byEntity;
            thrown.msLaunch = world.ElapsedMilliseconds;
            thrown.Pos.SetPos(byEntity.Pos.XYZ.Add(byEntity.LocalEyePos));
            thrown.Pos.Motion = byEntity.Pos.GetViewVector().Mul(0.5);
            slot.MarkDirty();
            world.SpawnEntity(thrown);
        }
    }
}
