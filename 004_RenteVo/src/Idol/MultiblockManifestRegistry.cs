using System;
using System.Collections.Generic;

namespace RenteVo.Idol
{
    /// <summary>
    /// Loaded multiblock manifests by id (ignoring case); a later manifest with the same id replaces
    /// the earlier one.
    /// </summary>
    public sealed class MultiblockManifestRegistry
    {
        private readonly Dictionary<string, MultiblockManifest> _manifests = new(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyDictionary<string, MultiblockManifest> AllManifests => _manifests;

        public void Register(MultiblockManifest manifest) => _manifests[manifest.MultiblockId] = manifest;

        public MultiblockManifest Get(string multiblockId)
        {
            if (string.IsNullOrEmpty(multiblockId)) return null;
            return _manifests.TryGetValue(multiblockId, out var m) ? m : null;
        }

        /// <summary>The manifest one of whose segments is carved as the given idol template, else null.</summary>
        public MultiblockManifest GetManifestByTemplateId(string templateId)
        {
            foreach (var m in _manifests.Values)
                if (m.Subcomponents.Exists(s => string.Equals(s.TemplateId, templateId, StringComparison.OrdinalIgnoreCase))) return m;
            return null;
        }
    }
}
