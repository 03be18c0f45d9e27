using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>
    /// Maps an entity code (e.g. "hostileanimals-rabid-bear-male") to the
    /// drop table that was registered for it.
    /// </summary>
    public class EntityDropRegistry
    {
        /// <summary>
        /// Holds one table per entity code. Keys compare ordinally and are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyList<BlueprintDropTable.DropEntry>> _byEntity
            = new Dictionary<string, IReadOnlyList<BlueprintDropTable.DropEntry>>();

        /// <summary>
        /// Registers (or overwrites) the drop table associated with an entity
        /// code. Re-registering with a different table silently replaces the
        /// previous one.
        /// </summary>
        public void Register(string entityCode, IReadOnlyList<BlueprintDropTable.DropEntry> table)
        {
            _byEntity[entityCode] = table;
        }

        /// <summary>
        /// Looks up the drop table for an entity code, or null when none has
        /// been registered.
        /// </summary>
        public IReadOnlyList<BlueprintDropTable.DropEntry>? Lookup(string entityCode)
        {
            // On a miss TryGetValue sets table to default, so this returns null.
            _byEntity.TryGetValue(entityCode, out var table);
            return table;
        }

        /// <summary>
        /// Read-only view of registered entity codes, for diagnostic logging.
        /// </summary>
        public IReadOnlyCollection<string> RegisteredEntities => _byEntity.Keys;

        /// <summary>Number of registered entries, for diagnostic logging.</summary>
        public int Count => _byEntity.Count;

        /// <summary>Drops all registered entries.</summary>
        public void Clear() => _byEntity.Clear();
    }
}
