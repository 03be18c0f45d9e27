// Plain stand-in for the game's chat message kinds (callers name it in Vintagestory.API.Common).
namespace Vintagestory.API.Common
{
    public enum EnumChatType { CommandSuccess, CommandError, Notification, OwnMessage, OthersMessage, AllGroups, GroupInvite, JoinLeave }
}
