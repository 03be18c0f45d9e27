using System.Linq;
using RenteVo.Totem;
using Vintagestory.API.Server;

namespace RenteVo.Idol
{
    /// <summary>
    /// Server-side IPatternKnowledgeSource for one player at one game hour: patterns from the
    /// player's idol pattern grants, clue stages from the clue progression (capped at the clue's
    /// last stage, which counts as fully decoded), journeys from the spirit journey manager.
    /// </summary>
    public sealed class ServerPatternKnowledgeSource : IPatternKnowledgeSource
    {
        private readonly IServerPlayer _player;
        private readonly double _nowHours;

        public ServerPatternKnowledgeSource(IServerPlayer player, double nowHours)
        {
            _player = player;
            _nowHours = nowHours;
        }

        public bool KnowsPattern(string templateId) => IdolPatternRewardOutcome.PlayerKnowsPattern(_player, templateId);

        private int LastStage(string clueId) => (RenteVoModSystem.ScrollClues?.Get(clueId)?.Stages.Count ?? 1) - 1;

        public int GetClueStage(string clueId)
        {
            var tracker = RenteVoModSystem.ClueProgression;
            if (tracker == null || _player == null) return 0;
            return tracker.ComputeCurrentStage(_player.PlayerUID, clueId, _nowHours,
                RenteVoModSystem.Config?.PassiveDecodeHours ?? 0, LastStage(clueId));
        }

        public bool HasAnyJourneyProgress()
            => _player != null && SpiritJourneyDefinitionFactory.TotemTypes.Any(t => RenteVoModSystem.JourneyManager?.HasDiscovered(_player.PlayerUID, t) == true);

        public bool IsClueFullyDecoded(string clueId)
            => RenteVoModSystem.ScrollClues?.Get(clueId) != null && GetClueStage(clueId) >= LastStage(clueId);
    }
}
