/*
 * Tongs item that adds two things on top of ItemTongs. Its left-hand third-person idle pose
 * becomes a two-handed one while the right hand holds something above 250 degrees. Durability
 * drops when a hot jar is handled.
 */
using GardaRio.Blocks;
using GardaRio.BlockEntities;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GardaRio
{
    public class ItemCanningTongs : ItemTongs
    {
        public override string GetHeldTpIdleAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand)
        {
            string defaultAnim = base.GetHeldTpIdleAnimation(activeHotbarSlot, forEntity, hand);
            // All conditions must hold; if any one fails, the base animation is used.
            if (hand == EnumHand.Left && forEntity is EntityPlayer ep && ep.Player is { } player
                && player.Entity.RightHandItemSlot is { Itemstack: { } rightStack }
                && rightStack.Collectible.GetTemperature(forEntity.World, rightStack) > 250f)
            {
                return "holdbothhands-canningtongs1";
            }
            return defaultAnim;
        }

        /// <summary>
        /// Costs one durability point per call, and only on the server.
        /// </summary>
        public void OnHotJarHandled(IWorldAccessor world, Entity byEntity, ItemSlot tongSlot)
        {
            if (world.Side != EnumAppSide.Server) { return; }
            DamageItem(world, byEntity, tongSlot, 1, true);
        }
    }
}
