using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace RenteVo.Systems
{
    /// <summary>
    /// Immutable definition for a single staged narrative clue scroll.
    ///
    /// Definitions are parsed from per-clue JSON objects via <see cref="FromJson"/>,
    /// registered into <see cref="ScrollClueRegistry"/>, and looked up there by id,
    /// ritual or drop tag.
    /// </summary>
    public class ScrollClueDefinition
    {
        /// <summary>Stable identifier of the scroll.</summary>
        public string ClueId { get; }

        /// <summary>Ritual this scroll reveals progress toward.</summary>
        public string RitualId { get; }

        /// <summary>Display title of the scroll.</summary>
        public string Title { get; }

        /// <summary>
        /// Deterministic within-ritual ordering the
        /// <see cref="ScrollClueRegistry"/> applies after grouping by
        /// <see cref="RitualId"/>. <c>GetByRitual(ritualId)</c> returns clues in
        /// ascending <see cref="SortOrder"/> order regardless of dictionary
        /// iteration order in the underlying registry map.
        /// </summary>
        public int SortOrder { get; }

        /// <summary>
        /// Ordered stage sequence for this scroll's reveal. Always holds at least one
        /// entry.
        /// </summary>
        public IReadOnlyList<ClueStageContent> Stages { get; }

        /// <summary>Drop-tag pools the scroll can be granted from. Empty list = the scroll
        /// is not in any drop-tag pool.</summary>
        public IReadOnlyList<string> DropTags { get; }

        /// <summary>Whether passive decoding is enabled for this scroll.</summary>
        public bool PassiveDecodeEnabled { get; }

        /// <summary>Number of required-action stages for this scroll; never negative.</summary>
        public int RequiredActionStages { get; }

        private ScrollClueDefinition(
            string clueId,
            string ritualId,
            string title,
            int sortOrder,
            IReadOnlyList<ClueStageContent> stages,
            IReadOnlyList<string> dropTags,
            bool passiveDecodeEnabled,
            int requiredActionStages)
        {
            // The constructor is private, so every instance comes through FromJson and these
            // checks always apply.
            if (string.IsNullOrEmpty(clueId)) throw new ArgumentException("ClueId must be non-empty.", nameof(clueId));
            if (string.IsNullOrEmpty(ritualId)) throw new ArgumentException("RitualId must be non-empty.", nameof(ritualId));
            if (stages == null || stages.Count == 0) throw new ArgumentException(
                $"Stages must contain at least one entry (clueId='{clueId}').", nameof(stages));

            ClueId = clueId;
            RitualId = ritualId;
            Title = title;
            SortOrder = sortOrder;
            Stages = stages;
            // No null check here: FromJson always passes a list, which keeps DropTags non-null for
            // the registry's drop-tag index.
            DropTags = dropTags;
            PassiveDecodeEnabled = passiveDecodeEnabled;
            // A negative count is clamped to 0, never rejected; for example -3 is stored as 0.
            RequiredActionStages = Math.Max(0, requiredActionStages);
        }

        /// <summary>
        /// Parses a <see cref="ScrollClueDefinition"/> from a deserialized JSON object.
        /// Required fields are clueId, ritualId, title and stages (a non-empty array of
        /// objects with a required text and an optional imagePath). Optional fields are
        /// sortOrder (default 0), dropTags (defaults to an empty list) and
        /// passiveDecodeEnabled / requiredActionStages (default true / 0).
        /// Throws <see cref="ScrollClueParseException"/> on any field-level shape error.
        /// </summary>
        public static ScrollClueDefinition FromJson(Newtonsoft.Json.Linq.JObject json,
            string sourceLabel = "<unknown>")
        {
            // An empty string passes this null check but is then rejected by the constructor with
            // an ArgumentException, not a ScrollClueParseException.
            string clueId = json.Value<string>("clueId")
                ?? throw new ScrollClueParseException($"[{sourceLabel}] Missing required field 'clueId'.");
            string ritualId = json.Value<string>("ritualId")
                ?? throw new ScrollClueParseException($"[{sourceLabel}] Missing required field 'ritualId'.");
            string title = json.Value<string>("title")
                ?? throw new ScrollClueParseException($"[{sourceLabel}] Missing required field 'title'.");
            // Value<int?> throws if the token cannot be converted to an integer, so a wrong type
            // in an optional field still aborts the parse.
            int sortOrder = json.Value<int?>("sortOrder") ?? 0;

            var stagesArr = json["stages"] as Newtonsoft.Json.Linq.JArray
                ?? throw new ScrollClueParseException($"[{sourceLabel}] Missing or non-array field 'stages'.");
            if (stagesArr.Count == 0)
            {
                throw new ScrollClueParseException($"[{sourceLabel}] 'stages' array must have at least one entry.");
            }

            var stages = new List<ClueStageContent>(stagesArr.Count);
            for (int i = 0; i < stagesArr.Count; i++)
            {
                var stageObj = stagesArr[i] as Newtonsoft.Json.Linq.JObject
                    ?? throw new ScrollClueParseException($"[{sourceLabel}] stages[{i}] is not a JSON object.");
                // A missing imagePath stays null; only the text field is required for each stage.
                string? imagePath = stageObj.Value<string>("imagePath");
                string text = stageObj.Value<string>("text")
                    ?? throw new ScrollClueParseException($"[{sourceLabel}] stages[{i}] missing required field 'text'.");
                stages.Add(new ClueStageContent(imagePath, text));
            }

            bool passiveDecodeEnabled = json.Value<bool?>("passiveDecodeEnabled") ?? true;
            int requiredActionStages = json.Value<int?>("requiredActionStages") ?? 0;

            var dropTags = new List<string>();
            var dropTagsArr = json["dropTags"] as Newtonsoft.Json.Linq.JArray;
            if (dropTagsArr != null)
            {
                foreach (var tagToken in dropTagsArr)
                {
                    // Non-string tokens may throw on conversion; blank tags are skipped silently,
                    // not rejected.
                    string tag = tagToken.Value<string>();
                    if (!string.IsNullOrWhiteSpace(tag)) dropTags.Add(tag);
                }
            }

            return new ScrollClueDefinition(clueId, ritualId, title, sortOrder,
                stages, dropTags, passiveDecodeEnabled, requiredActionStages);
        }
    }

    /// <summary>
    /// Thrown by <see cref="ScrollClueDefinition.FromJson"/> when a scroll JSON object
    /// does not parse cleanly into a definition. The message carries the source label
    /// inline so the log shows which source failed. A distinct exception type lets a
    /// loader catch parse errors specifically.
    /// </summary>
    public class ScrollClueParseException : Exception
    {
        public ScrollClueParseException(string message) : base(message) { }
    }
}
