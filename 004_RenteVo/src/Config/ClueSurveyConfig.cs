/*
 * Chooses a clue-survey mode per ritual, with per-ritual overrides falling back to a default, and
 * stores the modes as enum names in JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenteVo.Config
{
    public class ClueSurveyConfig
    {
        /// <summary>
        /// A null ritualId or one missing from PerRitual returns DefaultMode, which is OptIn unless
        /// configured.
        /// </summary>
        public ClueSurveyMode ResolveMode(string ritualId)
        {
            if (ritualId != null && PerRitual.TryGetValue(ritualId, out ClueSurveyMode mode))
            {
                return mode;
            }
            return DefaultMode;
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public ClueSurveyMode DefaultMode { get; set; } = ClueSurveyMode.OptIn;

        /// <summary>
        /// The converter writes each dictionary value by its enum name rather than its number.
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
        public Dictionary<string, ClueSurveyMode> PerRitual { get; set; } = new Dictionary<string, ClueSurveyMode>();
    }
}
