namespace RenteVo.Shipwright.Util;

/// <summary>Outcome counts of a carve-set reconciliation.</summary>
public readonly struct ReconcileReport
{
    /// <summary>Cells where fluid was found and carved again.</summary>
    public readonly int RecarvedCount;

    /// <summary>Cells skipped because their chunk was not loaded.</summary>
    public readonly int UnloadedSkipCount;

    /// <summary>Cells that already held no fluid.</summary>
    public readonly int AlreadyCorrectCount;

    /// <summary>
    /// Counts are not validated; TotalCells equals positions.Length only when built by Reconcile.
    /// </summary>
    public ReconcileReport(int recarvedCount, int unloadedSkipCount, int alreadyCorrectCount)
    {
        RecarvedCount = recarvedCount;
        UnloadedSkipCount = unloadedSkipCount;
        AlreadyCorrectCount = alreadyCorrectCount;
    }

    /// <summary>Sum of all three outcome counts.</summary>
    public int TotalCells => RecarvedCount + UnloadedSkipCount + AlreadyCorrectCount;
}
