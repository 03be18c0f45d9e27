/*
 * Holds one ritual's parsed data and builds it from a JSON object. FromJson reads the id,
 * components, site requirement and outcomes, fills defaults for missing fields and passes them to
 * the constructor. The constructor turns null lists into empty ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RenteVo.Systems
{
    /// <summary>
    /// One ritual as read from assets/rentevo/config/rituals/*.json: its components, the site it
    /// needs and the outcomes it applies.
    /// </summary>
    public sealed class RitualDefinition
    {
        public string Id { get; }
        public string DisplayName { get; }
        public string BlueprintId { get; }
        public IReadOnlyList<RitualComponent> Components { get; }
        public SiteRequirement Site { get; }
        public IReadOnlyList<OutcomeSpec> Outcomes { get; }
        /// <summary>Lore or help text shown beside the ritual; may be null.</summary>
        public string Description { get; }

        public RitualDefinition(string id, string displayName, string blueprintId,
            IReadOnlyList<RitualComponent> components, SiteRequirement site,
            IReadOnlyList<OutcomeSpec> outcomes, string description)
        {
            Id = id;
            DisplayName = displayName;
            BlueprintId = blueprintId;
            // Components and Outcomes are never null after construction, so callers can loop over
            // them without checks.
            Components = components ?? Array.Empty<RitualComponent>();
            Site = site;
            Outcomes = outcomes ?? Array.Empty<OutcomeSpec>();
            Description = description;
        }

        /// <summary>Parses one definition; a missing id or a bad outcome throws RitualDefinitionParseException.</summary>
        public static RitualDefinition FromJson(JObject json, string assetKey)
        {
            // An absent "id" key casts to null, so a missing id and a blank id both throw, and the
            // message is prefixed with the asset key.
            string id = (string)json["id"];
            if (string.IsNullOrWhiteSpace(id)) throw new RitualDefinitionParseException($"[{assetKey}] ritual has no id");
            // A missing or non-array "components" gives an empty list; each entry's minQuantity
            // defaults to 1, and an absent itemCode stays null.
            var components = (json["components"] as JArray ?? new JArray())
                .Select(c => new RitualComponent((string)c["itemCode"], (int?)c["minQuantity"] ?? 1)).ToList();
            // With no site object every field below takes its default: null bounds, Any phase and
            // time, and no block list.
            var s = json["site"] as JObject ?? new JObject();
            var site = new SiteRequirement
            {
                MinLeyLineIntensity = (float?)s["minLeyLineIntensity"],
                RequiredMoonPhase = Enum.TryParse<MoonPhase>((string)s["requiredMoonPhase"] ?? "Any", true, out var mp) ? mp : MoonPhase.Any,
                RequiredTimeOfDay = Enum.TryParse<TimeOfDay>((string)s["requiredTimeOfDay"] ?? "Any", true, out var td) ? td : TimeOfDay.Any,
                MinTemperatureC = (float?)s["minTemperatureC"],
                MaxTemperatureC = (float?)s["maxTemperatureC"],
                RequiredNearbyBlocks = s["requiredNearbyBlocks"]?.ToObject<List<string>>(),
            };
            var outcomes = new List<OutcomeSpec>();
            foreach (var o in json["outcomes"] as JArray ?? new JArray())
            {
                // A missing or unparsable appliesOn falls back to OnSuccess.
                var on = Enum.TryParse<OutcomeTrigger>((string)o["appliesOn"] ?? "OnSuccess", true, out var t) ? t : OutcomeTrigger.OnSuccess;
                // Any other type, including a missing one, throws, so one bad outcome rejects the
                // whole ritual. Defaults: grantItem quantity 1, debuff duration 0, transform
                // radius 0.
                outcomes.Add((string)o["type"] switch
                {
                    "grantItem" => new GrantItemOutcome { AppliesOn = on, ItemCode = (string)o["itemCode"], Quantity = (int?)o["quantity"] ?? 1 },
                    "applyDebuff" => new ApplyDebuffOutcome { AppliesOn = on, DebuffId = (string)o["debuffId"], DurationHours = (float?)o["durationHours"] ?? 0 },
                    "transformBlocks" => new TransformBlocksOutcome { AppliesOn = on, FromBlockCode = (string)o["fromBlockCode"], ToBlockCode = (string)o["toBlockCode"], Radius = (int?)o["radius"] ?? 0 },
                    "unlockLore" => new UnlockLoreOutcome { AppliesOn = on, LoreKey = (string)o["loreKey"] },
                    var other => throw new RitualDefinitionParseException($"[{assetKey}] ritual '{id}': unknown outcome type '{other}'"),
                });
            }
            // displayName falls back to the id, blueprintId to an empty string, and description
            // may stay null.
            return new RitualDefinition(id, (string)json["displayName"] ?? id, (string)json["blueprintId"] ?? "",
                components, site, outcomes, (string)json["description"]);
        }
    }
}
