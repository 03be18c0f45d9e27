namespace RenteVo.Anchor;

/// <summary>One wound a destroyed anchor left on a player, as the wound ledger shows it.</summary>
public sealed class AnchorWoundView
{
}
