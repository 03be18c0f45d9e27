using Vintagestory.API.Config;

namespace RenteVo.Idol
{
    /// <summary>
    /// Player-facing words for a multiblock segment: its own name (lang
    /// "rentevo:multiblock-{id}-{segment}", else the segment id) and, with position, the bearing
    /// label from MultiblockFacing.
    /// </summary>
    public static class MultiblockSegmentNames
    {
        public static string SegmentWord(MultiblockManifest manifest, MultiblockSubcomponentSpec sub)
        {
            return Lang.GetIfExists("rentevo:multiblock-" + manifest.MultiblockId + "-" + sub.Id) ?? sub.Id;
        }

        public static string SegmentWordWithPosition(MultiblockManifest manifest, MultiblockSubcomponentSpec sub)
        {
            string label = MultiblockFacing.QuadrantLabel(manifest, sub);
            string word = SegmentWord(manifest, sub);
            return string.IsNullOrEmpty(label) ? word : word + " (" + label + ")";
        }
    }
}
