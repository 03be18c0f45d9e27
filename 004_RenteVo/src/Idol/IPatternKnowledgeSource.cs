/*
 * Queries known patterns by template id, clue stage and full decoding by clue id, and whether any
 * journey progress exists.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using static RenteVo.Systems.Probes.JourneyStringKeys;

namespace RenteVo.Idol;

public interface IPatternKnowledgeSource
{
    bool KnowsPattern(string templateId);
    int GetClueStage(string clueId);
    bool HasAnyJourneyProgress();
    bool IsClueFullyDecoded(string clueId);
}
