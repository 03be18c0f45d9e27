using Vintagestory.API.Server;

namespace RenteVo.Idol
{
    /// <summary>
    /// Remembers, per player, which multiblock assemblies they have popped off (player mod data).
    /// </summary>
    public static class MultiblockPopOffTracker
    {
        private const string KEY_PREFIX = "ra_multiblock_popped_";

        public static void MarkPopped(IServerPlayer player, string multiblockId)
        {
            player?.WorldData.SetModData(KEY_PREFIX + multiblockId, true);
        }

        public static bool HasPopped(IServerPlayer player, string multiblockId)
        {
            return player != null && player.WorldData.GetModData<bool>(KEY_PREFIX + multiblockId, false);
        }
    }
}
