using System;
using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>
    /// Catalogue of <see cref="RitualDefinition"/>s keyed by ritual Id.
    ///
    /// The legacy <see cref="Register(string,string)"/> + <see cref="All"/>
    /// surface is kept; both forward to the definition API with empty
    /// components, requirements and outcomes.
    /// </summary>
    public class RitualRegistry
    {
        /// <summary>
        /// Keys compare with ordinal case sensitivity, so Ids that differ only in letter case are
        /// kept as separate rituals.
        /// </summary>
        private readonly Dictionary<string, RitualDefinition> _byId = new Dictionary<string, RitualDefinition>();
        /// <summary>
        /// Null means stale; it is rebuilt on the next blueprint query. Every change to _byId must
        /// clear it.
        /// </summary>
        private Dictionary<string, List<string>> _byBlueprintId;

        /// <summary>
        /// Register a ritual with a fully-populated definition. Overrides any
        /// existing entry for the same Id (last registration wins).
        /// </summary>
        public void Register(RitualDefinition def)
        {
            if (def == null) throw new ArgumentNullException(nameof(def));
            // Checks the Id before storing so that whitespace-only keys never enter the registry.
            if (string.IsNullOrWhiteSpace(def.Id))
            {
                throw new ArgumentException("RitualDefinition.Id must be non-empty", nameof(def));
            }
            // Replaces any earlier definition with the same Id without a warning.
            _byId[def.Id] = def;
            InvalidateIndex();
        }

        /// <summary>
        /// Legacy two-arg shim. Equivalent to constructing a definition with
        /// only Id + DisplayName populated and calling
        /// <see cref="Register(RitualDefinition)"/>.
        /// </summary>
        public void Register(string ritualId, string displayName)
        {
            // The empty string is passed as the blueprint, so these rituals never appear in the
            // blueprint index.
            var def = new RitualDefinition(
                ritualId,
                displayName,
                "",
                Array.Empty<RitualComponent>(),
                default(SiteRequirement),
                Array.Empty<OutcomeSpec>(),
                null);
            Register(def);
        }

        /// <summary>Look up a definition by Id, or null when not registered.</summary>
        public RitualDefinition Get(string ritualId)
        {
            // A null ritualId throws ArgumentNullException from the dictionary.
            _byId.TryGetValue(ritualId, out var def);
            return def;
        }

        /// <summary>
        /// Ritual ids whose definition names the supplied blueprint Id, in
        /// registration order. Index is lazily built on first query,
        /// invalidated on Register / Clear.
        /// </summary>
        public IReadOnlyList<string> GetByBlueprintId(string blueprintId)
        {
            if (_byBlueprintId == null)
            {
                _byBlueprintId = BuildBlueprintIndex();
            }
            // Returns the cached list itself. An unknown blueprint gives an empty list, not null.
            return _byBlueprintId.TryGetValue(blueprintId, out var list) ? list : Array.Empty<string>();
        }

        private Dictionary<string, List<string>> BuildBlueprintIndex()
        {
            var index = new Dictionary<string, List<string>>();
            // The order follows dictionary enumeration; it matches registration order only while
            // no entries have been removed.
            foreach (var def in _byId.Values)
            {
                // Definitions without a blueprint are left out of the index.
                if (string.IsNullOrEmpty(def.BlueprintId)) continue;
                if (!index.TryGetValue(def.BlueprintId, out var list))
                {
                    list = new List<string>();
                    index[def.BlueprintId] = list;
                }
                list.Add(def.Id);
            }
            return index;
        }

        private void InvalidateIndex()
        {
            _byBlueprintId = null;
        }

        /// <summary>
        /// Id-to-DisplayName projection of every registered definition.
        /// Prefer <see cref="AllDefinitions"/> for the full record.
        /// </summary>
        public IReadOnlyDictionary<string, string> All
        {
            get
            {
                // Builds a new copy on every access, so calling it in a loop allocates repeatedly.
                var projection = new Dictionary<string, string>(_byId.Count);
                foreach (var (id, def) in _byId)
                {
                    projection[id] = def.DisplayName;
                }
                return projection;
            }
        }

        /// <summary>Full-definition accessor for systems that need requirements + outcomes.</summary>
        public IReadOnlyDictionary<string, RitualDefinition> AllDefinitions => _byId;

        /// <summary>
        /// Uses the same exact-match rule as Get.
        /// </summary>
        public bool Contains(string ritualId) => _byId.ContainsKey(ritualId);

        public int Count => _byId.Count;

        /// <summary>Test/reload convenience — wipes the registry.</summary>
        public void Clear()
        {
            // Also clears the index, so old blueprint lookups do not survive a reload.
            _byId.Clear();
            InvalidateIndex();
        }
    }
}
