using System;

namespace RenteVo.Config
{
    /// <summary>
    /// Player-facing presentation for a config property. Lets the auto-generated UI
    /// show friendly labels, descriptions, and value pickers instead of reflection-
    /// derived names with no help text.
    ///
    /// All properties are optional. Missing fields fall back to ConfigText.Prettify(name)
    /// for the label and no description for the hover text.
    ///
    /// The named Category (NamedGroup) is also OPTIONAL and is what groups the panel into
    /// card-clusters. Leaving Category null here falls back to the name rules in
    /// ConfigCategories.DefaultFor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public sealed class ConfigMetaAttribute : Attribute
    {
        /// <summary>Friendly display name shown in the config panel.</summary>
        public string? Label { get; set; }

        /// <summary>Full sentence shown as hover text / under the input.</summary>
        public string? Description { get; set; }

        /// <summary>
        /// NaN means "unset"; a range applies only when both bounds are set and Max is strictly
        /// greater than Min.
        /// </summary>
        public double Min { get; set; } = double.NaN;
        public double Max { get; set; } = double.NaN;
        public double Step { get; set; } = double.NaN;
        public bool HasRange => !double.IsNaN(Min) && !double.IsNaN(Max) && Max > Min;

        /// <summary>Optional dropdown for enum-like string fields.</summary>
        public string[]? AllowedValues { get; set; }

        /// <summary>
        /// True if changing this field requires a world reload to take effect.
        /// The config system writes the file but the running mod may not pick up
        /// the change until restart; this lets the panel say so explicitly.
        /// </summary>
        public bool NeedsReload { get; set; }

        /// <summary>Hidden from non-admin players. Defaults false.</summary>
        public bool Advanced { get; set; }

        /// <summary>True marks a developer-only property. See ConfigCategories.Developer.</summary>
        public bool DevOnly { get; set; }

        /// <summary>
        /// OPTIONAL. Explicit card-cluster for this property, on one of ConfigCategories's
        /// named groups. Null falls back to ConfigCategories.DefaultFor's name-pattern rules.
        /// Group compare is case-sensitive exact-equal over the full string (including any
        /// "Parent/Child" path), never an ordinal prefix match.
        /// </summary>
        public string? Category { get; set; }
    }
}
