using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace rustboundmagic.src.system
{
    public partial class RMHelpers
    {
        /// <summary>
        /// Sets a magical achievement of the player (server side only) in the player's watched
        /// "entitybehavior-player-achievements_rm" tree and tells the player when it gets unlocked.
        /// Repeats change nothing, so callers may call it on every trigger.
        /// </summary>
        public static void SendFromServerPlayerMagicalAchievementUnlock(IWorldAccessor world, Entity entity, string achievementCode, bool unlocked)
        {
            if (!world.Side.IsServer() || entity is not EntityPlayer player) return;
            ITreeAttribute achievements = player.WatchedAttributes.GetOrAddTreeAttribute("entitybehavior-player-achievements_rm");
            if (achievements.GetBool(achievementCode) == unlocked) return;
            achievements.SetBool(achievementCode, unlocked);
            if (unlocked && world.PlayerByUid(player.PlayerUID) is IServerPlayer serverPlayer)
            {
                serverPlayer.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.Get("rustboundmagic:msg-achievement-unlocked", Lang.Get("rustboundmagic:" + achievementCode)), EnumChatType.Notification);
            }
        }
    }
}
