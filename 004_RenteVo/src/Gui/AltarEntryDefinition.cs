namespace RenteVo.Gui
{
    /// <summary>One altar listed in the Grimoire's Altars tab: its id and its name's lang key with fallback.</summary>
    public sealed record AltarEntryDefinition(string Id, string DisplayNameLangKey, string DisplayNameFallback);
}
