using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RenteVo.Idol
{
    /// <summary>The client's static set of multiblock member positions; emptied when the mod unloads.</summary>
    public static class ClientMultiblockMemberRegistry
    {
        private static readonly HashSet<BlockPos> Members = new HashSet<BlockPos>();

        public static void Clear() => Members.Clear();
    }
}
