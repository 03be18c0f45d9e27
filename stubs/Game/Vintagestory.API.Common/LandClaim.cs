// Plain stand-in for the game's land claim: its areas and owner; only the owner has access.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class LandClaim
    {
        public List<Cuboidi> Areas = new List<Cuboidi>();
        public string OwnedByPlayerUid;
        public bool Intersects(Cuboidi box) => Areas.Any(a => a.MinX <= box.MaxX && box.MinX <= a.MaxX && a.MinY <= box.MaxY && box.MinY <= a.MaxY && a.MinZ <= box.MaxZ && box.MinZ <= a.MaxZ);
        public EnumPlayerAccessResult TestPlayerAccess(IPlayer player, EnumBlockAccessFlags claimFlag) =>
            player?.PlayerUID == OwnedByPlayerUid ? EnumPlayerAccessResult.OkOwner : EnumPlayerAccessResult.Denied;
    }
}
