// Plain stand-in for the game's land-claim access verdicts.
namespace Vintagestory.API.Common
{
    public enum EnumPlayerAccessResult { Denied, OkOwner, OkGroup, OkPrivilege, OkGrantedPlayer, OkGrantedGroup }
}
