namespace RenteVo.Systems
{
    /// <summary>An item a ritual needs loaded at its site, and how many.</summary>
    public sealed record RitualComponent(string ItemCode, int MinQuantity);
}
