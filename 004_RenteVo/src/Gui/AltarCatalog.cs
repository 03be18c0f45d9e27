using RenteVo.Gui;

namespace RenteVo.Altar;

/// <summary>
/// The altars the Grimoire's Altars tab lists, and the cumulative spirit-journey stages that reveal
/// each tier of an altar's guide (entry n opens tier n+1; the first tier is always open).
/// </summary>
public static class AltarCatalog
{
    public static readonly AltarEntryDefinition[] Entries = { new("pentagram", "rentevo:altar-pentagram-name", "Pentagram Altar") };
    public static readonly int[] RevealThresholds = { 0, 2, 5, 9, 14 };
}
