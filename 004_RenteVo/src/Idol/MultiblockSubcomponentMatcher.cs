using System;
using System.Collections.Generic;

namespace RenteVo.Idol
{
	/// <summary>
	/// Manifest-aware multi-subcomponent matcher. Given a player's current voxel
	/// selection and the multiblock manifest, identifies which subcomponent the
	/// player is building (by checking each subcomponent's template against the
	/// candidate) and at what rotation.
	///
	/// MODEL — SELECTION IS CUMULATIVE AND PER-TIER:
	/// Each subcomponent's idol is built up across the four tiers (novice → practiced
	/// → skilled → master). A player building subcomponent A their voxel selection
	/// inside the panel contains novice + every tier achieved so far. The matcher
	/// asks: "does this selection exactly equal one tier of THIS subcomponent?"
	/// Selection that doesn't equal any of this subcomponent's tiers is not ours —
	/// the next subcomponent on the multiblock surface (subcomponent B) can be
	/// matched independently.
	///
	/// MATCHING ALGORITHM:
	/// 1. For each subcomponent in the manifest (or just one, if restricted):
	/// 2. Look up its template from the registry.
	/// 3. For each tier in priority order (master → skilled → practiced → novice),
	///    check for an exact match; the first matching tier is that subcomponent's step.
	/// 4. The subcomponent with the highest matched tier wins (first in manifest
	///    order on ties); return it + the matched rotation + that tier's step.
	///
	/// PRE-LOCK vs POST-LOCK:
	/// - Pre-lock: `restrictToSubcomponentId` empty → iterate manifest, return best hit.
	/// - Post-lock: `restrictToSubcomponentId` set → only check that subcomponent.
	/// </summary>
	public static class MultiblockSubcomponentMatcher
	{
		/// <summary>
		/// Index is step minus one, so step 1 is novice and step 4 is master; step 0 is reserved
		/// for "no tier matched".
		/// </summary>
		private static readonly string[] TierNamesByStep = new[] { "novice", "practiced", "skilled", "master" };

		/// <summary>Tier name for step N (0..3), or null if step is out of range.</summary>
		public static string NextTargetTierForStep(int wireframeStep)
		{
			// Out-of-range steps give null rather than throwing, including step 4 (master reached,
			// no next tier) and negative steps.
			if (wireframeStep < 0 || wireframeStep >= TierNamesByStep.Length) return null;
			return TierNamesByStep[wireframeStep];
		}

		/// <summary>
		/// Pre-lock match: find which subcomponent (if any) the candidate voxel
		/// selection matches at any of its tiers. Iterates subcomponents in manifest
		/// declaration order and returns the one with the highest matched tier.
		/// </summary>
		public static MultiblockMatchResult MatchPreLock(
			IList<uint> candidateVoxels,
			MultiblockManifest manifest,
			IdolTemplateRegistry idolRegistry,
			string restrictToSubcomponentId = null)
		{
			// An empty selection is treated as no match at all, never as a zero-progress match of
			// some subcomponent.
			if (candidateVoxels == null || candidateVoxels.Count == 0 ||
				manifest == null || idolRegistry == null) return MultiblockMatchResult.NoMatch;

			// bestStep 0 doubles as the "nothing found" sentinel checked after the loop, so the
			// other two defaults are only returned when a real match replaced them.
			string bestSubcomponentId = "";
			int bestRotation = -1;
			int bestStep = 0;

			foreach (var sub in manifest.Subcomponents)
			{
				// Restriction compares ids case-insensitively; a null or empty restriction scans
				// every subcomponent in manifest order.
				if (!string.IsNullOrEmpty(restrictToSubcomponentId) &&
					!string.Equals(sub.Id, restrictToSubcomponentId, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				var template = idolRegistry.Get(sub.TemplateId);
				// A subcomponent whose template is not registered is skipped rather than ending
				// the search.
				if (template == null) continue;

				// Scanning from master down means the first exact match is the highest tier this
				// selection equals, which is why the loop breaks on it.
				for (int step = 4; step >= 1; step--)
				{
					string tierName = TierNamesByStep[step - 1];
					var canonical = template.GetCanonicalVoxelsForTier(tierName);
					// A tier with no voxels defined is skipped, so lower tiers are still tried; an
					// empty canonical would otherwise match nothing meaningful.
					if (canonical == null || canonical.Length == 0) continue;

					var res = IdolValidator.CheckNextTier(candidateVoxels, canonical);
					if (!res.IsExactMatch) continue;

					// Prefer higher step (more progress); earlier subcomponent wins ties.
					if (step > bestStep)
					{
						bestSubcomponentId = sub.Id;
						bestRotation = res.BestRotation;
						bestStep = step;
					}
					break; // Highest step found for this subcomponent — done with this one.
				}
			}

			// Returning NoMatch here, not a result with step 0, lets callers tell "nothing
			// recognised" from a locked subcomponent with no progress.
			if (bestStep == 0) return MultiblockMatchResult.NoMatch;
			return new MultiblockMatchResult(bestSubcomponentId, bestRotation, bestStep);
		}

		/// <summary>
		/// Post-lock match: once the player has committed to subcomponent X (locked
		/// at rotation R), only check X's templates and only at rotation R.
		/// Returns the highest tier of X matched at R, or step=0 if nothing matches yet.
		/// </summary>
		public static MultiblockMatchResult MatchPostLock(
			IList<uint> candidateVoxels,
			MultiblockManifest manifest,
			IdolTemplateRegistry idolRegistry,
			string lockedSubcomponentId,
			int lockedRotation)
		{
			if (candidateVoxels == null || candidateVoxels.Count == 0 ||
				manifest == null || idolRegistry == null || string.IsNullOrEmpty(lockedSubcomponentId))
			{
				// Even on bad input the locked id and rotation are echoed back with step 0, so
				// callers keep their lock state; a null id becomes an empty string.
				return new MultiblockMatchResult(lockedSubcomponentId ?? "", lockedRotation, 0);
			}

			var sub = manifest.GetSubcomponent(lockedSubcomponentId);
			if (sub == null)
			{
				return new MultiblockMatchResult(lockedSubcomponentId, lockedRotation, 0);
			}

			var template = idolRegistry.Get(sub.TemplateId);
			if (template == null)
			{
				return new MultiblockMatchResult(lockedSubcomponentId, lockedRotation, 0);
			}

			// Check tiers from highest to lowest. First one that exactly matches
			// at the locked rotation is our step.
			int bestStep = 0;
			for (int step = 4; step >= 1; step--)
			{
				string tierName = TierNamesByStep[step - 1];
				var canonical = template.GetCanonicalVoxelsForTier(tierName);
				if (canonical == null || canonical.Length == 0) continue;

				// Only the locked rotation is tried, unlike the pre-lock path, so a selection
				// matching the same tier at another rotation still reports step 0.
				bool exact = MatchAtSpecificRotation(candidateVoxels, canonical, lockedRotation);
				if (exact)
				{
					bestStep = step;
					break;
				}
			}

			return new MultiblockMatchResult(lockedSubcomponentId, lockedRotation, bestStep);
		}

		/// <summary>
		/// Direct match attempt at a specific rotation: rotate the candidate
		/// through Y by `rotation` 90° steps, then compare cell-by-cell to
		/// the canonical. Returns true on exact match.
		/// </summary>
		public static bool MatchAtSpecificRotation(
			IList<uint> candidateCuboids, IList<uint> canonicalCuboids, int rotation)
		{
			if (candidateCuboids == null || canonicalCuboids == null) return false;

			// Grid is 16 on each axis, 4096 cells, matching the expanded cuboid space.
			const int Cells = 16 * 16 * 16;
			var candGrid = new bool[Cells];
			var canonGrid = new bool[Cells];
			IdolValidator.ExpandCuboids(candidateCuboids, candGrid);
			IdolValidator.ExpandCuboids(canonicalCuboids, canonGrid);

			int cc = IdolValidator.CountFilled(candGrid);
			int cn = IdolValidator.CountFilled(canonGrid);
			// Unequal filled-cell counts can never be equal after rotation, so this skips the
			// rotation work.
			if (cc != cn) return false;

			// Normalises any integer into 0..3, e.g. -1 becomes 3 and 5 becomes 1.
			int r = ((rotation % 4) + 4) % 4;
			bool[] rotated;
			if (r == 0)
			{
				// Aliasing the candidate grid is fine because it is only read below.
				rotated = candGrid;
			}
			else
			{
				rotated = IdolValidator.RotateGridY(candGrid, r);
			}

			for (int i = 0; i < rotated.Length; i++)
			{
				if (rotated[i] != canonGrid[i]) return false;
			}
			return true;
		}
	}
}
