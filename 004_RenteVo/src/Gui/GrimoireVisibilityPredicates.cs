using System;
using RenteVo.Idol;

namespace RenteVo.Gui;

/// <summary>
/// Draw-site predicates for Grimoire pattern + mastery rows. Kept outside the
/// GUI composer so unit tests can exercise the logic without stubbing
/// Vintagestory GUI types.
///
/// <para>
/// Pattern reveal semantics:
///   madness-ward:         shown when the knowledge source reports the ward
///                         pattern as known.
///   battle-totem-N:       shown when the knowledge source reports the matching
///                         totem pattern as known.
///   altar-dias-{central,vertex}: shown as soon as there is ANY journey progress.
///   shipwright-{wheel,oars,sails}: any journey-clue stage > 0 on the
///                         corresponding multiblock id lights the row.
///   shipyard-corner-totem: shown once the <c>shipwright-sanctification</c>
///                         journey clue has a stage > 0.
///   shipwright segment rows (<c>*-seg-N</c>): never shown as their own row.
/// </para>
///
/// <para>
/// Mastery gates:
///   madness-ward: Idol must have logged a pop-off for THIS ward
///                 before the Description↔LogicGraph toggle appears.
///   battle-totem-N: same — a logged pop-off for the matching tier.
///   altar templates: same — a logged pop-off for the matching altar type.
///   shipwright fixtures (wheel/oars/sails) and shipyard-corner-totem: no
///                 Logic Graph ladder — default-only.
/// </para>
/// </summary>
public static class GrimoireVisibilityPredicates
{
    /// <summary>
    /// Template ids are compared case-insensitively throughout, so these constants set the spelling
    /// only, not the case.
    /// </summary>
    public const string TEMPLATE_MADNESS_WARD = "madness-ward-idol";
    public const string TEMPLATE_ALTAR_CENTRAL = "altar-dias-central";
    public const string TEMPLATE_ALTAR_VERTEX = "altar-dias-vertex";
    public const string TEMPLATE_SHIPYARD_CORNER = "shipyard-corner-totem";
    /// <summary>
    /// Any id that starts with this prefix counts as a battle totem, whatever tier suffix follows.
    /// </summary>
    public const string TEMPLATE_BATTLE_TOTEM_PREFIX = "battle-totem-";
    /// <summary>Shipwright body fixtures (default-only — no LogicGraph toggle).</summary>
    public const string SHIPWRIGHT_WHEEL = "shipwright-wheel";
    public const string SHIPWRIGHT_OARS = "shipwright-oars";
    public const string SHIPWRIGHT_SAILS = "shipwright-sails";

    /// <summary>Shipwright sanctification nexus (journey clue, not a fixture row).</summary>
    public const string SHIPWRIGHT_SANCTIFICATION = "shipwright-sanctification";

    /// <summary>
    /// A null id simply fails every comparison, so this returns false for null without a separate
    /// guard.
    /// </summary>
    public static bool IsShipwrightMultiblockId(string? templateId) =>
        string.Equals(templateId, SHIPWRIGHT_WHEEL, StringComparison.OrdinalIgnoreCase)
        || string.Equals(templateId, SHIPWRIGHT_OARS, StringComparison.OrdinalIgnoreCase)
        || string.Equals(templateId, SHIPWRIGHT_SAILS, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Per-segment ward row (e.g. <c>shipwright-sails-seg-2</c>). Merged under the parent
    /// multiblock row.
    /// </summary>
    public static bool IsShipwrightMultiblockSegmentTemplate(string? templateId)
    {
        // Null and empty ids are rejected first, so the StartsWith calls below never see null.
        if (string.IsNullOrEmpty(templateId))
        {
            return false;
        }

        // Segment ids are recognised by the parent id plus "-seg-". A bare parent id such as
        // "shipwright-sails" does not match, because the trailing dash is required.
        return templateId.StartsWith("shipwright-wheel-seg-", StringComparison.OrdinalIgnoreCase)
            || templateId.StartsWith("shipwright-oars-seg-", StringComparison.OrdinalIgnoreCase)
            || templateId.StartsWith("shipwright-sails-seg-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The prefix alone, "battle-totem-", also counts as a totem template.
    /// </summary>
    private static bool IsBattleTotemTemplate(string? templateId)
    {
        return !string.IsNullOrEmpty(templateId)
            && templateId.StartsWith(TEMPLATE_BATTLE_TOTEM_PREFIX, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pattern-row visibility for the madness ward — shown when the knowledge
    /// source says the client currently knows the ward.
    ///
    /// Parameterised on <see cref="IPatternKnowledgeSource"/> so unit
    /// tests can stub "knows ward" / "knows nothing" states without
    /// GUI machinery.
    /// </summary>
    public static bool ShowPatternRow_MadnessWard(IPatternKnowledgeSource? knowledge)
    {
        // A missing knowledge source means nothing is known, so the row stays hidden rather than
        // throwing.
        if (knowledge is null)
        {
            return false;
        }

        return knowledge.KnowsPattern(TEMPLATE_MADNESS_WARD);
    }

    /// <summary>
    /// Pattern-row visibility for a battle-totem tier — shown as soon as the
    /// knowledge source knows the matching totem pattern, rather than requiring
    /// its own mastery trigger.
    /// </summary>
    public static bool ShowPatternRow_BattleTotem(IPatternKnowledgeSource? knowledge, string? totemTemplateId)
    {
        if (knowledge is null)
        {
            return false;
        }

        if (string.IsNullOrEmpty(totemTemplateId))
        {
            return false;
        }

        // The whole template id, tier suffix included, is passed as the pattern key, so each tier
        // is gated on its own.
        return knowledge.KnowsPattern(totemTemplateId);
    }

    /// <summary>
    /// Pattern-row visibility for the Altar of Dias: either central or vertex.
    /// Uses the "any journey progress" predicate rather than a specific gate,
    /// so the row shows whenever the player has made ANY journey progress.
    /// </summary>
    public static bool ShowPatternRow_Altar(IPatternKnowledgeSource? knowledge)
    {
        if (knowledge is null)
        {
            return false;
        }

        // Central and vertex share this one rule; neither altar type is checked against its own id
        // here.
        return knowledge.HasAnyJourneyProgress();
    }

    /// <summary>
    /// Pattern-row visibility for a shipwright multiblock (wheel / oars / sails).
    /// Any journey-clue stage &gt; 0 on the corresponding multiblock id lights
    /// the row immediately.
    /// </summary>
    public static bool ShowPatternRow_ShipwrightMultiblock(
        IPatternKnowledgeSource? knowledge,
        string? multiblockId)
    {
        if (knowledge is null)
        {
            return false;
        }

        // The id is passed straight through even if null or empty. Whatever GetClueStage returns
        // for that id decides the result.
        return knowledge.GetClueStage(multiblockId) > 0;
    }

    /// <summary>
    /// Pattern-row visibility for the reassembled shipyard corner totem.
    /// Keyed off the <c>shipwright-sanctification</c> journey clue — any stage
    /// &gt; 0 lights the row.
    /// </summary>
    public static bool ShowPatternRow_ShipyardCornerTotem(IPatternKnowledgeSource? knowledge)
    {
        if (knowledge is null)
        {
            return false;
        }

        // Keyed off the sanctification clue, not the corner-totem template id itself.
        return knowledge.GetClueStage(SHIPWRIGHT_SANCTIFICATION) > 0;
    }

    /// <summary>
    /// Segment-progress counter for the Grimoire list cell suffix and
    /// the Journey detail header's "N of M" line. Reads
    /// <see cref="IPatternKnowledgeSource.GetClueStage"/> for the
    /// multiblock id.
    ///
    /// <para>
    /// A fully decoded clue short-circuits to <paramref name="totalSegments"/>,
    /// so a fully-mastered multiblock always reports every segment as
    /// unlocked regardless of the current clue stage.
    /// </para>
    /// </summary>
    public static int UnlockedSegmentCount(
        IPatternKnowledgeSource? knowledge,
        string? multiblockId,
        int totalSegments)
    {
        if (knowledge is null)
        {
            return 0;
        }

        // A zero or negative segment total reports 0 rather than a count that cannot be shown.
        if (string.IsNullOrEmpty(multiblockId) || totalSegments <= 0)
        {
            return 0;
        }

        // Checked before the stage, so a decoded clue reports every segment even if its stage is
        // lower. Example: decoded with stage 2 of 8 gives 8.
        if (knowledge.IsClueFullyDecoded(multiblockId))
        {
            return totalSegments;
        }

        int stage = knowledge.GetClueStage(multiblockId);
        // Negative stages are clamped to 0 along with 0 itself.
        if (stage <= 0)
        {
            return 0;
        }

        // Defensive clamp — a stage larger than the template's segment count
        // collapses to totalSegments rather than surfacing "9 of 8".
        if (stage >= totalSegments)
        {
            // Example: stage 9 with 8 segments returns 8, so the header reads "8 of 8".
            return totalSegments;
        }

        return stage;
    }

    /// <summary>
    /// Mastery-row visibility for the madness ward. The Grimoire Description ↔
    /// Logic Graph toggle only appears once the Idol has logged at least one
    /// ward pop-off.
    /// </summary>
    public static bool ShowMasteryRow_MadnessWard(ClientIdolStateCache? idolCache)
    {
        if (idolCache is null)
        {
            return false;
        }

        // The pattern row uses the knowledge source, but this mastery gate uses Idol pop-offs, so
        // a ward can be listed without its Logic Graph toggle.
        return idolCache.HasAnyPopOff(TEMPLATE_MADNESS_WARD);
    }

    /// <summary>
    /// Mastery-row visibility for battle totems — same rule as madness ward:
    /// logged pop-off for THIS tier unlocks the Logic Graph toggle.
    /// </summary>
    public static bool ShowMasteryRow_BattleTotem(ClientIdolStateCache? idolCache, string? totemTemplateId)
    {
        if (idolCache is null)
        {
            return false;
        }

        if (string.IsNullOrEmpty(totemTemplateId))
        {
            return false;
        }

        return idolCache.HasAnyPopOff(totemTemplateId);
    }

    /// <summary>
    /// Mastery-row visibility for the Altar of Dias. The pattern row lights
    /// on journey progress; the Logic Graph toggle separately requires an
    /// actual popoff event at an altar of the same type, matching the
    /// ward/totem contract where the Grimoire Logic Graph is a payoff for an
    /// in-the-field activation, not a hint that something exists.
    /// </summary>
    public static bool ShowMasteryRow_Altar(ClientIdolStateCache? idolCache, string? altarTemplateId)
    {
        if (idolCache is null)
        {
            return false;
        }

        if (string.IsNullOrEmpty(altarTemplateId))
        {
            return false;
        }

        return idolCache.HasAnyPopOff(altarTemplateId);
    }

    /// <summary>
    /// Mastery-row visibility for shipwright fixtures (wheel / oars / sails).
    /// Keyed off <see cref="ClientIdolStateCache.HasPoppedMultiblock"/>.
    ///
    /// <see cref="ShouldShowMasteryRow"/> does not route to this predicate:
    /// shipwright fixtures are treated as default-only templates via
    /// <see cref="IsNoMasteryLadderTemplate"/>.
    /// </summary>
    public static bool ShowMasteryRow_ShipwrightFixture(ClientIdolStateCache? idolCache, string? fixtureTemplateId)
    {
        if (idolCache is null)
        {
            return false;
        }

        if (string.IsNullOrEmpty(fixtureTemplateId))
        {
            return false;
        }

        // This predicate uses HasPoppedMultiblock instead of HasAnyPopOff, but
        // ShouldShowMasteryRow never calls it for fixtures.
        return idolCache.HasPoppedMultiblock(fixtureTemplateId);
    }

    /// <summary>
    /// True when <paramref name="templateId"/> is a default-only idol
    /// (no Description↔LogicGraph toggle in the grimoire).
    /// </summary>
    public static bool IsNoMasteryLadderTemplate(string? templateId)
    {
        if (string.IsNullOrEmpty(templateId))
        {
            return false;
        }

        // The shipwright fixtures and the corner totem are default-only, so they never get the
        // toggle however often they pop.
        return string.Equals(templateId, TEMPLATE_SHIPYARD_CORNER, StringComparison.OrdinalIgnoreCase)
            || IsShipwrightMultiblockId(templateId);
    }

    /// <summary>
    /// Full pattern-row visibility dispatch — keyed off the idol template id +
    /// knowledge source. Convenience wrapper so callers don't need to know which
    /// reveal rule applies to which idol.
    /// </summary>
    public static bool ShouldShowPatternRow(string? templateId, IPatternKnowledgeSource? knowledge)
    {
        if (string.IsNullOrEmpty(templateId))
        {
            return false;
        }

        if (knowledge is null)
        {
            return false;
        }

        // Segment-ward rows (e.g. shipwright-sails-seg-3) must not appear
        // as their own idol row — the parent multiblock row carries them.
        if (IsShipwrightMultiblockSegmentTemplate(templateId))
        {
            return false;
        }

        if (string.Equals(templateId, TEMPLATE_MADNESS_WARD, StringComparison.OrdinalIgnoreCase))
        {
            return ShowPatternRow_MadnessWard(knowledge);
        }

        if (IsBattleTotemTemplate(templateId))
        {
            return ShowPatternRow_BattleTotem(knowledge, templateId);
        }

        if (string.Equals(templateId, TEMPLATE_ALTAR_CENTRAL, StringComparison.OrdinalIgnoreCase)
            || string.Equals(templateId, TEMPLATE_ALTAR_VERTEX, StringComparison.OrdinalIgnoreCase))
        {
            return ShowPatternRow_Altar(knowledge);
        }

        // Shipwright multiblocks light the row the moment their journey clue
        // carries a stage > 0.
        if (IsShipwrightMultiblockId(templateId))
        {
            return ShowPatternRow_ShipwrightMultiblock(knowledge, templateId);
        }

        // Shipyard corner totem — row lights once the sanctification clue
        // has any stage.
        if (string.Equals(templateId, TEMPLATE_SHIPYARD_CORNER, StringComparison.OrdinalIgnoreCase))
        {
            return ShowPatternRow_ShipyardCornerTotem(knowledge);
        }

        // Any template id not named above gets no pattern row.
        return false;
    }

    /// <summary>
    /// Full mastery-row visibility dispatch — keyed off the idol template id +
    /// idol-state cache. Madness ward, battle totems and altar idols surface
    /// the Logic Graph toggle once a popoff lands. Shipwright fixtures and the
    /// shipyard corner totem stay default-only.
    /// </summary>
    public static bool ShouldShowMasteryRow(string? templateId, ClientIdolStateCache? idolCache)
    {
        if (string.IsNullOrEmpty(templateId))
        {
            return false;
        }

        // Segment-ward exclusion mirrors ShouldShowPatternRow.
        if (IsShipwrightMultiblockSegmentTemplate(templateId))
        {
            return false;
        }

        // Runs before the pop-off checks, so default-only templates stay hidden even when the
        // cache reports a pop-off.
        if (IsNoMasteryLadderTemplate(templateId))
        {
            return false;
        }

        if (string.Equals(templateId, TEMPLATE_MADNESS_WARD, StringComparison.OrdinalIgnoreCase))
        {
            return ShowMasteryRow_MadnessWard(idolCache);
        }

        if (IsBattleTotemTemplate(templateId))
        {
            return ShowMasteryRow_BattleTotem(idolCache, templateId);
        }

        if (string.Equals(templateId, TEMPLATE_ALTAR_CENTRAL, StringComparison.OrdinalIgnoreCase)
            || string.Equals(templateId, TEMPLATE_ALTAR_VERTEX, StringComparison.OrdinalIgnoreCase))
        {
            return ShowMasteryRow_Altar(idolCache, templateId);
        }

        // Unmatched ids get no mastery row, just as in the pattern dispatch.
        return false;
    }
}
