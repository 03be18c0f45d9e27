/*
 * Turns one manifest JSON object into a MultiblockManifest, or throws
 * MultiblockManifestParseException naming the asset. The exception is thrown when multiblockId is
 * missing, when subcomponents is absent, empty or not an array, when a segment has no id or
 * templateId, when segment ids repeat, or when the anchor id is not a segment. Optional strings
 * default to empty, hasAssemblyStash to false and offsets to 0.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RenteVo.Idol
{
    /// <summary>
    /// Reads one manifest JSON: multiblockId, displayNameLangKey, anchorSubcomponentId,
    /// dormantItemCode, labelStyle, hasAssemblyStash and subcomponents [{id, templateId, dx, dy, dz}].
    /// </summary>
    public static class MultiblockManifestLoader
    {
        public static MultiblockManifest FromJson(JObject json, string assetKey)
        {
            string id = json.Value<string>("multiblockId");
            if (string.IsNullOrEmpty(id)) throw new MultiblockManifestParseException(assetKey, "missing multiblockId");
            // The pattern test fails when the key is absent or holds something other than an
            // array.
            if (json["subcomponents"] is not JArray subs || subs.Count == 0)
                throw new MultiblockManifestParseException(assetKey, "no subcomponents");

            var m = new MultiblockManifest
            {
                MultiblockId = id,
                DisplayNameLangKey = json.Value<string>("displayNameLangKey") ?? "",
                DormantItemCode = json.Value<string>("dormantItemCode") ?? "",
                LabelStyle = json.Value<string>("labelStyle") ?? "",
                HasAssemblyStash = json.Value<bool?>("hasAssemblyStash") ?? false,
            };
            // Duplicates are found with the default, case-sensitive string comparison.
            var seen = new HashSet<string>();
            foreach (JToken t in subs)
            {
                var spec = new MultiblockSubcomponentSpec
                {
                    Id = t.Value<string>("id") ?? "",
                    TemplateId = t.Value<string>("templateId") ?? "",
                    Dx = t.Value<int?>("dx") ?? 0,
                    Dy = t.Value<int?>("dy") ?? 0,
                    Dz = t.Value<int?>("dz") ?? 0,
                };
                // The ?? "" above turns an absent key into "", so this catches both absent and
                // empty values.
                if (spec.Id == "" || spec.TemplateId == "")
                    throw new MultiblockManifestParseException(assetKey, "subcomponent without id or templateId");
                if (!seen.Add(spec.Id))
                    throw new MultiblockManifestParseException(assetKey, "duplicate subcomponent id '" + spec.Id + "'");
                // List order is kept; the first entry is the default anchor.
                m.Subcomponents.Add(spec);
            }
            // Subcomponents[0] always exists here, because subs was non-empty and each entry was
            // either added or threw.
            m.AnchorSubcomponentId = json.Value<string>("anchorSubcomponentId") ?? m.Subcomponents[0].Id;
            // This also checks an explicit anchor id, using the manifest's exact, case-sensitive
            // lookup.
            if (m.GetSubcomponent(m.AnchorSubcomponentId) == null)
                throw new MultiblockManifestParseException(assetKey, "anchorSubcomponentId '" + m.AnchorSubcomponentId + "' is not a subcomponent");
            return m;
        }
    }
}
