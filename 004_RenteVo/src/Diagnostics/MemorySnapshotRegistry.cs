using System;
using System.Collections.Generic;

namespace RenteVo.Diagnostics
{
    /// <summary>
    /// Mod-scoped registry of in-process data-structure snapshots used by the
    /// periodic memory log. Each callsite (Shipwright, traces, etc.) registers
    /// a callback that returns a fresh <see cref="MemorySnapshotEntry"/> with
    /// current count + estimated bytes, then unregisters on dispose.
    ///
    /// Reason for an inversion-of-control registry: hardcoding references to
    /// every static structure in <c>RenteVo.Shipwright.Util</c> from
    /// the Diagnostics namespace would couple the diagnostics emitter to
    /// every module it reports on. A registry function pointer keeps the seam
    /// clean — callers ask Diagnostics to publish a number; Diagnostics
    /// doesn't reach back.
    /// </summary>
    public static class MemorySnapshotRegistry
    {
        private sealed class ProviderRecord
        {
            public string Name { get; }
            public string Category { get; }
            public MemorySnapshotProvider Provider { get; }
            public ProviderRecord(string name, string category, MemorySnapshotProvider provider)
            {
                Name = name;
                Category = category;
                Provider = provider;
            }
        }

        /// <summary>
        /// Keyed by name only, so a provider's category does not make its name unique; every access
        /// takes lockObj.
        /// </summary>
        private static readonly Dictionary<string, ProviderRecord> providers = new Dictionary<string, ProviderRecord>();
        private static readonly object lockObj = new object();

        /// <summary>
        /// Register a provider. Re-registering the same <paramref name="name"/>
        /// replaces the prior entry. The name must be non-empty and the
        /// provider non-null.
        /// </summary>
        public static void Register(string name, string category, MemorySnapshotProvider provider)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("name must be non-empty", nameof(name));
            }
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }
            lock (lockObj)
            {
                // A null category is stored as "uncategorized" and can still be removed by
                // UnregisterCategory under that name.
                providers[name] = new ProviderRecord(name, category ?? "uncategorized", provider);
            }
        }

        /// <summary>
        /// Remove a provider by name. Returns false when the name doesn't
        /// exist, so startup/shutdown ordering races don't throw.
        /// </summary>
        public static bool Unregister(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            lock (lockObj)
            {
                return providers.Remove(name);
            }
        }

        /// <summary>
        /// Drop every entry registered against <paramref name="category"/>
        /// and return how many were removed.
        /// </summary>
        public static int UnregisterCategory(string category)
        {
            if (string.IsNullOrEmpty(category)) return 0;
            lock (lockObj)
            {
                // Keys are collected first because removing entries from a Dictionary while
                // enumerating it invalidates the enumerator.
                var keysToRemove = new List<string>();
                foreach (var (name, record) in providers)
                {
                    if (record.Category == category) keysToRemove.Add(name);
                }
                foreach (var key in keysToRemove) providers.Remove(key);
                return keysToRemove.Count;
            }
        }

        /// <summary>
        /// Capture every registered entry's data. Iteration is wrapped so one
        /// throwing provider doesn't poison the whole snapshot — instead the
        /// failing entry is replaced with an error row that surfaces the
        /// failure context without bubbling.
        /// </summary>
        public static List<MemorySnapshotEntry> Capture()
        {
            List<ProviderRecord> snapshot;
            lock (lockObj)
            {
                // Providers are copied under the lock and called outside it, so a slow provider or
                // one that calls back into the registry cannot block Register or deadlock.
                snapshot = new List<ProviderRecord>(providers.Values);
            }
            var result = new List<MemorySnapshotEntry>(snapshot.Count);
            foreach (var record in snapshot)
            {
                try
                {
                    // A provider can return an entry whose Name or Category differs from its
                    // registration; it is stored exactly as returned.
                    result.Add(record.Provider());
                }
                catch (Exception ex)
                {
                    // Reason: one bad provider should not silence the whole
                    // snapshot. Emit a zero-valued entry tagged with the
                    // exception type/message so the failure is visible in
                    // the log without losing the rest.
                    result.Add(new MemorySnapshotEntry(
                        record.Name, record.Category, 0, 0,
                        note: "provider threw: " + ex.GetType().Name + ": " + ex.Message));
                }
            }
            return result;
        }

        /// <summary>
        /// Registered provider names and categories.
        /// </summary>
        public static List<(string Name, string Category)> ListRegistered()
        {
            lock (lockObj)
            {
                // The list is a copy, so callers can keep it after the lock is released.
                var list = new List<(string, string)>(providers.Count);
                foreach (var record in providers.Values)
                {
                    list.Add((record.Name, record.Category));
                }
                return list;
            }
        }
    }
}
