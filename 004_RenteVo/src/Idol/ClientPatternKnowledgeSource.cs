using RenteVo.Systems;
using RenteVo.Totem;

namespace RenteVo.Idol
{
	/// <summary>
	/// Client-side implementation of IPatternKnowledgeSource. Reads from three
	/// caches passed in at construction:
	///   - ClientIdolStateCache: idol patterns the player knows
	///   - ClientClueStateCache: clue decode progress, with FullyDecoded flag
	///   - ClientSpiritJourneyCache: whether the player has any journeys
	/// </summary>
	public sealed class ClientPatternKnowledgeSource : IPatternKnowledgeSource
	{
		/// <summary>
		/// Any cache may be null; every query then falls back to its "not known" default instead of
		/// throwing.
		/// </summary>
		private readonly ClientIdolStateCache _idolCache;
		private readonly ClientClueStateCache _clueCache;
		private readonly ClientSpiritJourneyCache _journeyCache;

		public ClientPatternKnowledgeSource(
			ClientIdolStateCache idolCache,
			ClientClueStateCache clueCache,
			ClientSpiritJourneyCache journeyCache)
		{
			_idolCache = idolCache;
			_clueCache = clueCache;
			_journeyCache = journeyCache;
		}

		public bool KnowsPattern(string templateId)
		{
			// A missing idol cache reports every pattern as unknown.
			return _idolCache != null && _idolCache.KnowsPattern(templateId);
		}

		public int GetClueStage(string clueId)
		{
			ClueStateEntry entry = _clueCache?.GetClue(clueId);
			// An unknown clue or missing cache reads as stage 0, the same as no progress.
			return entry?.CurrentStage ?? 0;
		}

		public bool HasAnyJourneyProgress()
		{
			return _journeyCache?.HasAnyJourneys ?? false;
		}

		public bool IsClueFullyDecoded(string clueId)
		{
			ClueStateEntry entry = _clueCache?.GetClue(clueId);
			// Missing entries count as not decoded, regardless of any stage value.
			return entry?.FullyDecoded ?? false;
		}
	}
}
