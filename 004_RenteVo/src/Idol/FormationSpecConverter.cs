using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteVo.Idol
{
    // =====================================================================
    // Discriminated-union JSON converter for `IdolTemplate.Formation`. The
    // base `FormationSpec` carries the `kind` discriminator; this converter
    // peeks at it on deserialize and constructs the matching typed spec so
    // the Formation slot can stay polymorphic without falling back to
    // `TypeNameHandling.Auto` (which makes JSON fragile against file renames).
    //
    // If a kind isn't recognized we return null, which the caller will treat
    // as "no Formation declared" — a typo'd kind silently disables the
    // geometric formation logic rather than crashing the template load.
    // =====================================================================
    public class FormationSpecConverter : JsonConverter<FormationSpec?>
    {
        /// <summary>
        /// With CanWrite false, Json.NET serializes the concrete spec normally and never calls
        /// WriteJson.
        /// </summary>
        public override bool CanWrite => false;

        public override FormationSpec? ReadJson(JsonReader reader, Type objectType, FormationSpec? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;

            JObject raw = JObject.Load(reader);
            // A missing kind becomes empty and, like any unknown kind, gives null.
            string kind = raw.Value<string>("kind") ?? "";
            // Matching is case-insensitive, so "boxCorner" and "BOXCORNER" both map to
            // BoxCornerFormationSpec.
            FormationSpec? spec = kind.ToLowerInvariant() switch
            {
                "single" => new SingleIdolFormationSpec(),
                "boxcorner" => new BoxCornerFormationSpec(),
                "shipyardbox" => new ShipyardBoxFormationSpec(),
                _ => null,
            };
            if (spec == null) return null;
            // Populate fills the typed instance from a fresh reader over the buffered object; the
            // reader passed in has already moved past it.
            using (JsonReader subReader = raw.CreateReader()) serializer.Populate(subReader, spec);
            return spec;
        }

        public override void WriteJson(JsonWriter writer, FormationSpec? value, JsonSerializer serializer)
        {
            // CanWrite is false, so the default serialization of the concrete type is used.
            throw new NotSupportedException("FormationSpecConverter is read-only.");
        }
    }
}
