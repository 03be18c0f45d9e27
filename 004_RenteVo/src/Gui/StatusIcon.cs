namespace RenteVo.Gui
{
    /// <summary>The glyph drawn in a Grimoire sidebar row's icon gutter.</summary>
    public enum StatusIcon
    {
        None,
        CheckGreen,
        Hourglass,
        HourglassAmber,
        LockedNoEntry,
    }
}
