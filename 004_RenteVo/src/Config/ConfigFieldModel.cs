/*
 * Turns a config object into a flat list of ConfigField entries by reflection. The root's own leaf
 * properties come first, with bare names and no section. Then each nested config property on the
 * root is walked one level deep, and its leaves get "Prop.Leaf" paths with the property name as
 * their section. Each field keeps its owning object, so Get and Set act on the live config rather
 * than on a copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RenteVo.Config
{
    public static class ConfigFieldModel
    {
        public static List<ConfigField> Enumerate(object root)
        {
            var fields = new List<ConfigField>();
            CollectLeaves(root, prefix: null, section: null, fields);

            // Only nested objects held directly by the root are walked, so a config object inside
            // a nested config contributes no fields.
            foreach (var prop in ReadWriteProps(root.GetType()))
            {
                if (!IsNestedConfig(prop.PropertyType)) continue;
                object? sub = prop.GetValue(root);
                if (sub == null)
                {
                    // A missing nested object is created and assigned back into the root, so its
                    // fields have a live owner to edit.
                    sub = Activator.CreateInstance(prop.PropertyType);
                    if (sub != null) prop.SetValue(root, sub);
                }
                if (sub == null) continue;
                CollectLeaves(sub, prefix: prop.Name, section: prop.Name, into: fields);
            }
            return fields;
        }

        private static void CollectLeaves(object owner, string? prefix, string? section, List<ConfigField> into)
        {
            foreach (var p in ReadWriteProps(owner.GetType()))
            {
                if (!LeafTypes.Contains(p.PropertyType)) continue;
                string path = prefix == null ? p.Name : prefix + "." + p.Name;
                into.Add(new ConfigField(path, p.Name, section, owner, p, p.GetCustomAttribute<ConfigMetaAttribute>()));
            }
        }

        // Only writable properties are config; a read-only one is derived state, and writing
        // the snapshot back would stomp it.
        private static IEnumerable<PropertyInfo> ReadWriteProps(Type t) =>
            t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite);

        /// <summary>
        /// Nested configs are found by namespace and a "Config" name suffix. A RitualConfig
        /// property is never walked, even though it passes the other tests.
        /// </summary>
        private static bool IsNestedConfig(Type t) =>
            t.IsClass
            && t.Namespace == "RenteVo.Config"
            && t.Name.EndsWith("Config", System.StringComparison.Ordinal)
            && t != typeof(RitualConfig);

        /// <summary>
        /// Matching is by exact type, so long, enum, nullable, string[] or List&lt;int&gt;
        /// properties are skipped.
        /// </summary>
        private static readonly HashSet<Type> LeafTypes = new HashSet<Type>
        {
            typeof(bool), typeof(int), typeof(float), typeof(double),
            typeof(string), typeof(List<string>),
        };
    }
}
