using System;
using System.Collections.Generic;

namespace RenteVo.Idol
{
    /// <summary>
    /// A multiblock idol: several chiseled segments at fixed offsets that together make one piece.
    /// Loaded from config/idoltemplates/multiblock/*.json.
    /// </summary>
    public sealed class MultiblockManifest
    {
        public string MultiblockId { get; set; } = "";
        public string DisplayNameLangKey { get; set; } = "";
        public string AnchorSubcomponentId { get; set; } = "";
        /// <summary>Item given when the finished assembly pops off.</summary>
        public string DormantItemCode { get; set; } = "";
        /// <summary>"nautical" for port/starboard/fore/aft segment words, else viewer-relative.</summary>
        public string LabelStyle { get; set; } = "";
        /// <summary>True when the popped item stores the assembly's voxels.</summary>
        public bool HasAssemblyStash { get; set; }
        public List<MultiblockSubcomponentSpec> Subcomponents { get; set; } = new List<MultiblockSubcomponentSpec>();

        public MultiblockSubcomponentSpec GetSubcomponent(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return Subcomponents.Find(s => string.Equals(s.Id, id, StringComparison.Ordinal));
        }
    }
}
