// Plain stand-in for the game's bow: releasing the held use shoots (the game spawns the arrow).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class ItemBow : Item
    {
        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) { }
    }
}
