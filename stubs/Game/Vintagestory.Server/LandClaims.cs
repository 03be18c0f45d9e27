// Plain stand-in for the server's land claims: the world has none unless added, and access is allowed.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
namespace Vintagestory.Server
{
    public class LandClaims : ILandClaimAPI
    {
        public System.Collections.Generic.List<LandClaim> All { get; } = new System.Collections.Generic.List<LandClaim>();
        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => true;
    }
}
