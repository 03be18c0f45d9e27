// Plain stand-in for the game's shelf: only its compact perishable line.
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Vintagestory.GameContent
{
    public class BlockEntityShelf : BlockEntity
    {
        /// <summary>
        /// Unlike the game, this ignores ripenRate and withStackName.
        /// </summary>
        public static string PerishableInfoCompact(ICoreAPI Api, ItemSlot contentSlot, float ripenRate, bool withStackName = true)
        {
            var states = contentSlot.Itemstack?.Collectible.UpdateAndGetTransitionStates(Api.World, contentSlot);
            if (states == null) return "";
            var perish = System.Array.Find(states, s => s.Props.Type == EnumTransitionType.Perish);
            return perish == null ? "" : ", " + Lang.Get("{0}% spoiled", (int)(perish.TransitionLevel * 100));
        }
    }
}
