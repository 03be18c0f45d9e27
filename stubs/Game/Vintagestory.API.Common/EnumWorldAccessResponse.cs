// Plain stand-in for the game's block access verdict (answered by OnTestBlockAccess listeners).
namespace Vintagestory.API.Common
{
    public enum EnumWorldAccessResponse { Granted, DeniedByMod }
}
