using System;
using System.Reflection;

namespace RenteVo.Config
{
    public sealed class ConfigField
    {
        public string Path { get; }
        public string DisplayName { get; }
        public string? Section { get; }
        public Type Type { get; }
        public ConfigMetaAttribute? Meta { get; }

        private readonly object _owner;
        private readonly PropertyInfo _prop;

        public ConfigField(string path, string displayName, string? section,
                           object owner, PropertyInfo prop, ConfigMetaAttribute? meta = null)
        {
            Path = path;
            DisplayName = displayName;
            Section = section;
            Type = prop.PropertyType;
            _owner = owner;
            _prop = prop;
            Meta = meta;
        }

        /// <summary>
        /// Member key for ConfigDocs: the property's declaring type, which can be a nested
        /// config object rather than the root, so it keeps its own namespace.
        /// </summary>
        public string XmlDocMemberKey =>
            "P:" + _prop.DeclaringType?.FullName + "." + _prop.Name;

        public object? Get() => _prop.GetValue(_owner);
        /// <summary>
        /// The value must already be of the property's type; parse it with ConfigValueParser first,
        /// because SetValue throws on a mismatch.
        /// </summary>
        public void Set(object? value) => _prop.SetValue(_owner, value);
    }
}
