namespace RenteVo.Gui
{
    /// <summary>The Grimoire's top tabs, in the order they are drawn.</summary>
    public enum GrimoireTab
    {
        Clues,
        Patterns,
        Mastery,
        Journeys,
        Altars,
        Constellations,
        Hours,
    }
}
